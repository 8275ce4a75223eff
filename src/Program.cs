/*
 * Runs a single-instance console loop that polls a serial scale. It reads the command-line
 * arguments into static port settings, opens the port, and repeatedly sends a one-byte weigh
 * command, writing each reply to peso.log beside the executable. Other processes steer the loop
 * through marker files in the same folder: peso.zerar makes the next pass send the zero command,
 * and peso.fim ends the loop. Main must set the file paths and call IsParametrosValidos before the
 * port is opened, because GravarStringEmArquivo and the loop read those static fields.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace MarketScale
{
    internal class Program
    {
        static private int Porta;
        static private int Velocidade;
        static private Parity Paridade;
        static private int DataBits;
        static private StopBits BitsParada;
        /// <summary>
        /// Byte sent on each loop pass; it holds either the weigh or the zero code, and switches
        /// back to weigh after one zero byte has been sent.
        /// </summary>
        static private byte CodigoComando;
        static private byte CodigoComandoPesar;
        static private byte CodigoComandoZerar;
        static private int Delay;
        static private string arquivoSaida;
        static private string arquivoZerar;
        static private string arquivoFinalizar;
        /// <summary>
        /// Held in a static field, so the mutex object stays reachable for the whole run of Main.
        /// </summary>
        static private Mutex mutex;

        static void Main(string[] args)
        {
            // Criar um nome exclusivo para o mutex
            bool instanciaUnica;
            // instanciaUnica comes back false when a mutex with this name already exists, meaning
            // another copy of the program is running.
            mutex = new(true, "MarketScaleMutex", out instanciaUnica);

            // Verificar se já existe uma instância em execução
            if (!instanciaUnica)
            {
                Console.WriteLine("Ja existe outra instancia do programa em execucao.");
                return; // Sair se já houver outra instância em execução
            }

            // Obter o diretório do executável
            string diretorioExe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Definir o caminho completo do arquivo de saída no diretório do executável
            arquivoSaida = Path.Combine(diretorioExe, "peso.log");
            arquivoZerar = Path.Combine(diretorioExe, "peso.zerar");
            arquivoFinalizar = Path.Combine(diretorioExe, "peso.fim");

            // Verificar a existência de arquivo de saída. Eliminar se ele existe
            if (File.Exists(arquivoSaida))
                File.Delete(arquivoSaida);
            // A leftover peso.fim is removed so the loop does not stop on its first pass;
            // peso.zerar is not removed, so an existing one causes a zero command on the second
            // pass.
            if (File.Exists(arquivoFinalizar))
                File.Delete(arquivoFinalizar);

            Console.WriteLine("MarketScale - Leitura de Balança Serial");
            Console.WriteLine($"Arquivo saida: {arquivoSaida}");

            if (!IsParametrosValidos(args))
            {
                return;
            }

            // Starts in weigh mode; the weigh code is only known after argument parsing, so this
            // line must follow IsParametrosValidos.
            CodigoComando = CodigoComandoPesar;

            try
            {
                // Inicializar porta serial
                using SerialPort serialPort = new(
                        $"COM{Porta}",
                        Velocidade,
                        Paridade,
                        DataBits,
                        BitsParada
                    );

                // A TimeoutException from any port call leaves the loop and ends the program
                // through the catch below.
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 500;

                serialPort.Open();

                // Enviar um byte ao dispositivo e receber resposta
                while (true)
                {
                    serialPort.Write(new byte[] { CodigoComando }, 0, 1);
                    // The Delay pause gives the scale time to answer before ReadExisting, which
                    // returns only bytes already buffered and may return an empty string.
                    Thread.Sleep(Delay);
                    if (CodigoComando == CodigoComandoPesar)
                    {
                        string resposta = serialPort.ReadExisting();
                        GravarStringEmArquivo(resposta);
                        Console.WriteLine($"{resposta}        {DateTime.Now:HH:mm:ss}");
                        Thread.Sleep(500);
                    }
                    else
                    {
                        // In zero mode no reply is read, and the code reverts to weigh, so each
                        // peso.zerar file sends exactly one zero byte.
                        Console.WriteLine("Comando zerar processado.");
                        CodigoComando = CodigoComandoPesar;
                    }
                    // peso.fim is checked before peso.zerar, so when both exist the program stops
                    // and peso.zerar is left in place.
                    if (File.Exists(arquivoFinalizar))
                    {
                        Console.WriteLine("Comando finalizar processado.");
                        File.Delete(arquivoFinalizar);
                        break;
                    }
                    else if (File.Exists(arquivoZerar))
                    {
                        // The marker is deleted so the request is used only once; the zero byte
                        // goes out on the next pass.
                        File.Delete(arquivoZerar);
                        CodigoComando = CodigoComandoZerar;
                    }
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("E:Timeout ao ler a resposta da balanca.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"E:{ex.Message}");
            }
        }

        /// <summary>
        /// FileMode.Create truncates the file on every call, so peso.log holds only the latest
        /// reply, not a history.
        /// </summary>
        public static void GravarStringEmArquivo(string conteudo)
        {
            // Usa FileShare.ReadWrite para permitir leitura por outro processo
            using var fileStream = new FileStream(
                arquivoSaida,
                FileMode.Create,
                FileAccess.Write,
                FileShare.ReadWrite
            );
            using var writer = new StreamWriter(fileStream);
            writer.WriteLine(conteudo);
            writer.Flush(); // Garante que todos os dados foram gravados
        }

        /// <summary>
        /// Fills the static settings from args in this order: port, baud rate, parity, data bits,
        /// stop bits, then the optional weigh code, zero code and delay. It prints usage or an
        /// error and returns false at the first bad required value; parity and stop bits are never
        /// rejected and fall back to None and One.
        /// </summary>
        private static bool IsParametrosValidos(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("MarketScale.exe Porta Velocidade Paridade DataBits StopBits [CodigoPesar:5] [CodigoZerar:90]");
                Console.WriteLine("Porta     : 1 a 20");
                Console.WriteLine("Velocidade: 2400, 4800, 9600, 19200, 38400, 57600, 115200");
                Console.WriteLine("Paridade  : N = Nenhuma, E = Paridade Par, O = Paridade Ímpar, M = Marca, S = Espaco");
                Console.WriteLine("DataBits  : 5, 6, 7, 8");
                Console.WriteLine("StopBits  : 1, 1.5, 2");
                Console.WriteLine("Codigo    : codigo ASCII do comando (Exemplo: #5 = 5, Z = 90...)");
                return false;
            }

            Porta = Funcoes.GetInt(args[0]);
            if (!Funcoes.IsValidPort(Porta))
            {
                Console.WriteLine("E:Porta serial deve ser entre 1 e 20.");
                return false;
            }

            Velocidade = Funcoes.GetInt(args[1]);
            if (!Funcoes.IsValidBaudRate(Velocidade))
            {
                Console.WriteLine("E:Velocidade deve ser valida e estar entre 2400 e 115200.");
                return false;
            }

            Paridade = Funcoes.GetParidadeFromStr(args[2]);

            DataBits = Funcoes.GetInt(args[3]);
            if (!Funcoes.IsValidDataBits(DataBits))
            {
                Console.WriteLine("E:DataBits deve ser entre 5 e 8.");
                return false;
            }

            BitsParada = Funcoes.GetStopBitsFromStr(args[4]);

            CodigoComandoPesar = 5;
            CodigoComandoZerar = 90;
            Delay = 200;

            if (args.Length > 5)
            {
                // GetByte returns 0 for bad or out-of-range text, so 0 cannot be chosen and falls
                // back to 5; for example, "300" gives 5.
                CodigoComandoPesar = Funcoes.GetByte(args[5]);
                if (CodigoComandoPesar == 0)
                {
                    CodigoComandoPesar = 5;
                }
            }
            if (args.Length > 6)
            {
                CodigoComandoZerar = Funcoes.GetByte(args[6]);
                if (CodigoComandoZerar == 0)
                {
                    CodigoComandoZerar = 90;
                }
            }
            if (args.Length > 7)
            {
                // Delay is the pause in milliseconds after each write; values outside 50 to 1000,
                // such as "20", revert to 200.
                Delay = Funcoes.GetInt(args[7]);
                if (Delay < 50 || Delay > 1000)
                    Delay = 200;
            }
            return true;
        }
    }
}
