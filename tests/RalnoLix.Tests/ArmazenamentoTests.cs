/*
 * Checks that Armazenamento persists the local configuration and shift records keyed by number,
 * and that it returns defaults when nothing has been saved. The constructor points XDG_DATA_HOME
 * at a new temporary folder. xUnit builds a fresh instance for each test, so no test sees
 * another's files.
 */
using System;
using System.IO;
using RalnoLix;
using Xunit;

namespace RalnoLix.Tests
{
    public class ArmazenamentoTests
    {
        public ArmazenamentoTests()
        {
            // Each test gets its own empty local application data folder.
            string pasta = Path.Combine(Path.GetTempPath(), "ralnolix-testes-" + Guid.NewGuid().ToString("N"));
            // Every LerConfig, SalvarConfig, LerTurno and SalvarTurno call in the test then works
            // within this fresh folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", pasta);
        }

        [Fact]
        public void ArquivoAusente_DaOsPadroes()
        {
            var cfg = Armazenamento.LerConfig();
            Assert.Equal("desligada", cfg.ModoBalancaEan);
            Assert.Equal("Stone", cfg.Maquininha);
            Assert.Equal(9600, cfg.BaudBalanca);
            // Reading a shift number that was never saved gives a closed shift, not an error.
            Assert.False(Armazenamento.LerTurno(7).Aberto);
        }

        [Fact]
        public void ConfigETurnos_VoltamComoForamSalvos()
        {
            Armazenamento.SalvarConfig(new ConfigLocal { UltimoEmail = "ana@exemplo.com.br", ModoBalancaEan = "peso", ChavePix = "pix@loja.com.br", SomBip = true });
            Armazenamento.SalvarTurno(1, new TurnoLocal { CaixaId = 5, Aberto = true, FundoInicial = 200m, TotalVendas = 60.04m, QuantidadeVendas = 1, TotalSuprimentos = 50m, TotalSangrias = 30m });
            // Shift 2 is saved after shift 1 and must not overwrite it.
            Armazenamento.SalvarTurno(2, new TurnoLocal { CaixaId = 9, Aberto = true, FundoInicial = 10m });

            var cfg = Armazenamento.LerConfig();
            Assert.Equal("ana@exemplo.com.br", cfg.UltimoEmail);
            Assert.Equal("peso", cfg.ModoBalancaEan);
            Assert.Equal("pix@loja.com.br", cfg.ChavePix);
            Assert.True(cfg.SomBip);
            var t1 = Armazenamento.LerTurno(1);
            Assert.Equal(5, t1.CaixaId);
            Assert.Equal(1, t1.QuantidadeVendas);
            // The balance is derived: 200 + 60.04 + 50 - 30 = 280.04.
            Assert.Equal(280.04m, t1.SaldoAtual);
            Assert.Equal(9, Armazenamento.LerTurno(2).CaixaId);
            // With only the opening float set, the balance equals that float.
            Assert.Equal(10m, Armazenamento.LerTurno(2).SaldoAtual);
        }
    }
}
