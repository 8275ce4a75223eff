/*
 * Drives the built program end to end from the test output folder. A scale process is started with
 * python3 and the program with dotnet, and then the captured output is polled until an expected
 * line shows up. The program is steered by marker files (peso.zerar, peso.fim) written in that
 * folder, and it keeps its latest weight in peso.log. Processo redirects each process's input and
 * output and collects output lines under a lock. Esperar retries a condition every 100 ms for up
 * to 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MarketScale.Tests
{
    // Runs the built program as a user does, beside the stand-in scale (stubs/balanca.py).
    // All in one class, so they never run in parallel: the program holds a machine-wide mutex.
    public class ProgramTests
    {
        /// <summary>
        /// Every process runs with this folder as its working directory, so these file names
        /// resolve in the same place the program uses.
        /// </summary>
        static readonly string Pasta = AppContext.BaseDirectory;
        static readonly string Log = Path.Combine(Pasta, "peso.log");
        static readonly string Zerar = Path.Combine(Pasta, "peso.zerar");
        static readonly string Fim = Path.Combine(Pasta, "peso.fim");

        [Fact]
        public void MenosDeCincoArgumentosMostraOUso()
        {
            // Only four arguments, one short of the five the usage line lists, so the program
            // prints usage and no E: error line.
            using var programa = MarketScale("1 9600 N 8");
            Assert.True(programa.Terminou());
            Assert.Contains("MarketScale.exe Porta Velocidade Paridade DataBits StopBits", programa.Saida);
            Assert.DoesNotContain("E:", programa.Saida);
        }

        [Fact]
        public void ArgumentoInvalidoMostraErroETermina()
        {
            // Each case breaks one setting (port 0, speed 1200, 9 data bits), and each must give
            // its own E: message.
            foreach (var (argumentos, erro) in new[] {
                ("0 9600 N 8 1", "E:Porta serial"), ("1 1200 N 8 1", "E:Velocidade"), ("1 9600 N 9 1", "E:DataBits") })
            {
                using var programa = MarketScale(argumentos);
                Assert.True(programa.Terminou());
                Assert.Contains(erro, programa.Saida);
            }
        }

        [Fact]
        public void PesagemMostraLeituraComHoraEGuardaSoAUltima()
        {
            using var balanca = Balanca("", "1.25");
            using var programa = MarketScale();
            // Expects the weight with two decimals, then eight spaces, then an hh:mm:ss time, on a
            // line of its own.
            programa.Esperar(s => Regex.IsMatch(s, @"^1\.25 {8}\d\d:\d\d:\d\d$", RegexOptions.Multiline));
            balanca.Escrever("2");
            programa.Esperar(s => Regex.Matches(s, @"^2\.00 ", RegexOptions.Multiline).Count >= 2);
            // The log must hold just the latest reading as a single line, not a history.
            Esperar(() => File.ReadAllText(Log) == "2.00" + Environment.NewLine);
        }

        [Fact]
        public void ZerarDescontaACargaAtual() => PesarEZerar("", "");

        /// <summary>
        /// The scale gets codes 87 84, and the program gets the same numbers as two extra arguments
        /// after its five settings.
        /// </summary>
        [Fact]
        public void CodigosProprios() => PesarEZerar("87 84", " 87 84");

        [Fact]
        public void FimTerminaEArquivosAntigosSaoApagados()
        {
            // A peso.fim left over from before start-up must not stop the run: readings continue
            // until a fresh one is written.
            File.WriteAllText(Fim, "");
            using var balanca = Balanca("", "1");
            using var programa = MarketScale();
            programa.Esperar(s => Regex.Matches(s, @"^1\.00 ", RegexOptions.Multiline).Count >= 2);
            File.WriteAllText(Fim, "");
            programa.Esperar(s => s.Contains("Comando finalizar processado."));
            Assert.True(programa.Terminou());
            Assert.False(File.Exists(Fim));
        }

        [Fact]
        public void SegundaCopiaERecusada()
        {
            using var balanca = Balanca("", "1");
            using var programa = MarketScale();
            programa.Esperar(s => s.Contains("1.00 "));
            // Started while the first copy still runs, so the machine-wide mutex makes it quit
            // with the refusal message.
            using var segunda = MarketScale();
            Assert.True(segunda.Terminou());
            Assert.Contains("Ja existe outra instancia do programa em execucao.", segunda.Saida);
        }

        [Fact]
        public void PortaSemDispositivoMostraErro()
        {
            // Nothing answers on port 9, so opening it fails, yet the log from an earlier run must
            // still be gone.
            File.WriteAllText(Log, "antigo");
            using var programa = MarketScale("9 9600 N 8 1");
            Assert.True(programa.Terminou());
            Assert.Contains("E:", programa.Saida);
            Assert.False(File.Exists(Log));
        }

        static void PesarEZerar(string codigosBalanca, string codigosPrograma)
        {
            using var balanca = Balanca(codigosBalanca, "3");
            // For example, codes " 87 84" make "1 9600 N 8 1 87 84".
            using var programa = MarketScale("1 9600 N 8 1" + codigosPrograma);
            programa.Esperar(s => s.Contains("3.00 "));
            File.WriteAllText(Zerar, "");
            programa.Esperar(s => s.Contains("Comando zerar processado."));
            Assert.False(File.Exists(Zerar));
            // Searches only the output after the confirmation, so a 0.00 printed earlier cannot
            // satisfy it, and the load of 3 must now read 0.00.
            programa.Esperar(s => s[s.IndexOf("Comando zerar processado.")..].Contains("0.00 "));
        }

        static Processo MarketScale(string argumentos = "1 9600 N 8 1") =>
            new("dotnet", "MarketScale.dll " + argumentos);

        static Processo Balanca(string codigos, string carga)
        {
            // Waits for the scale's announcement before sending the first load as a line on its
            // input.
            var balanca = new Processo("python3", "balanca.py COM1 " + codigos);
            balanca.Esperar(s => s.Contains("balanca em COM1"));
            balanca.Escrever(carga);
            return balanca;
        }

        /// <summary>
        /// Fails the test with "tempo esgotado" once 30 seconds pass without the condition holding.
        /// </summary>
        static void Esperar(Func<bool> condicao)
        {
            var limite = DateTime.Now.AddSeconds(30);
            while (!Tentar(condicao))
            {
                Assert.True(DateTime.Now < limite, "tempo esgotado");
                Thread.Sleep(100);
            }
        }

        static bool Tentar(Func<bool> condicao)
        {
            // Reading a file the program still holds open can throw IOException, which counts as
            // not yet true.
            try { return condicao(); }
            catch (IOException) { return false; }
        }

        sealed class Processo : IDisposable
        {
            readonly Process processo;
            readonly StringBuilder saida = new();

            public Processo(string arquivo, string argumentos)
            {
                var inicio = new ProcessStartInfo(arquivo, argumentos)
                {
                    WorkingDirectory = Pasta,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                processo = Process.Start(inicio);
                // Output lines arrive on a background callback, so appending to the buffer and
                // reading it share a lock.
                processo.OutputDataReceived += (_, e) => { lock (saida) saida.AppendLine(e.Data); };
                processo.BeginOutputReadLine();
            }

            public string Saida { get { lock (saida) return saida.ToString(); } }

            public void Esperar(Func<string, bool> condicao) => ProgramTests.Esperar(() => condicao(Saida));

            public void Escrever(string linha)
            {
                processo.StandardInput.WriteLine(linha);
                processo.StandardInput.Flush();
            }

            public bool Terminou()
            {
                // Gives false if the process is still running after 30 seconds. The untimed wait
                // that follows lets the redirected output events finish first.
                if (!processo.WaitForExit(30000)) return false;
                processo.WaitForExit();
                return true;
            }

            // The stand-in ends, and removes its link, when its input closes.
            public void Dispose()
            {
                processo.StandardInput.Close();
                // The process is killed if it has not exited within two seconds, and the final
                // wait covers both paths.
                if (!processo.WaitForExit(2000)) processo.Kill();
                processo.WaitForExit();
            }
        }
    }
}
