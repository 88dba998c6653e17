/*
 * Exercises the ApiEvledor client end to end against a running ERP server whose address comes from
 * EVLEDOR_URL. The flows covered are login, the catalog, a cash sale with its fiscal note and
 * DANFE download, and a cash-register shift from opening to closing. Each flow logs in through
 * Login first and reuses the returned access token on later calls. One test feeds hand-built
 * dictionaries to the Str, Int, Dec, Bool, Lista and Mapa readers to pin their defaults and
 * conversions. The last test checks the exception messages for an unknown document, a non-JSON
 * reply and an unreachable server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalnoLix;
using Xunit;

namespace RalnoLix.Tests
{
    // Runs against the ERP stand-in that the README's test command starts, at EVLEDOR_URL.
    public class ApiEvledorTests
    {
        /// <summary>
        /// Posts the credentials with a null token, since login is the call that issues one, and
        /// returns the reply as a map.
        /// </summary>
        private static Dictionary<string, object> Login(string email, string senha)
        {
            return ApiEvledor.Requisitar("POST", "/api/pdv/app/login", new { email, senha }, null);
        }

        [Fact]
        public void Login_SenhaCertaDaTokenESenhaErradaDaOErro()
        {
            var ok = Login("ana@exemplo.com.br", "caixa123");
            Assert.True(ApiEvledor.Bool(ok, "ok"));
            Assert.NotEqual("", ApiEvledor.Str(ok, "accessToken"));
            // The test account is expected to be linked to exactly two companies.
            Assert.Equal(2, ApiEvledor.Lista(ok, "empresas").Count);

            var erro = Login("ana@exemplo.com.br", "errada");
            // The default of true means a missing "ok" key would fail this assertion, so the
            // server must send false explicitly.
            Assert.False(ApiEvledor.Bool(erro, "ok", true));
            Assert.Equal("E-mail ou senha incorretos.", ApiEvledor.Str(erro, "erro"));
        }

        [Fact]
        public void VendaEmDinheiro_DaTrocoEDanfe()
        {
            string token = ApiEvledor.Str(Login("ana@exemplo.com.br", "caixa123"), "accessToken");
            // The last argument matches the company in the query string: 1 here, and 2 in the
            // shift test.
            var cat = ApiEvledor.Requisitar("GET", "/api/pdv/app/catalogo?empresa_id=1", null, token, 1);
            Assert.Equal("producao", ApiEvledor.Str(ApiEvledor.Mapa(cat, "empresa"), "ambiente"));
            var arroz = ApiEvledor.Lista(cat, "produtos").First(p => ApiEvledor.Str(p, "sku") == "ARROZ5");
            var dinheiro = ApiEvledor.Lista(cat, "formas").First(f => ApiEvledor.Str(f, "codigoFiscal") == "01");
            decimal preco = ApiEvledor.Dec(arroz, "preco");

            var venda = new
            {
                empresaId = 1, caixaId = (int?)null, terminal = Environment.MachineName, ClientVersion = "1.2.0",
                itens = new[] { new { produtoId = ApiEvledor.Int(arroz, "id"), quantidade = 2m, valorUnitario = preco, desconto = 0m } },
                formaPagamentoId = ApiEvledor.Int(dinheiro, "id"), modelo = "65", emitirDocumento = true, desconto = 0m, cpf = "",
                valorRecebido = 100m, maquininha = new { nome = "Stone", bandeira = "", nsu = "", parcelas = 1 }
            };
            var resp = ApiEvledor.Requisitar("POST", "/api/pdv/app/venda", venda, token, 1);
            Assert.True(ApiEvledor.Bool(resp, "ok"), ApiEvledor.Str(resp, "erro"));
            // Change is the amount tendered minus quantity times unit price; for a price of 18.75
            // that is 100 - 2 × 18.75 = 62.50.
            Assert.Equal(100m - 2 * preco, ApiEvledor.Dec(resp, "troco"));
            Assert.Equal("autorizado", ApiEvledor.Str(resp, "statusNota"));
            // An authorized note must come back with a 44-character access key.
            Assert.Equal(44, ApiEvledor.Str(resp, "chaveAcesso").Length);

            string pdf = ApiEvledor.BaixarDanfe(ApiEvledor.Int(resp, "documentoId"), token, 1);
            // BaixarDanfe returns a file path, and that file must begin with the PDF signature.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        }

        [Fact]
        public void Caixa_AbreMovimentaEFecha()
        {
            string token = ApiEvledor.Str(Login("ana@exemplo.com.br", "caixa123"), "accessToken");
            // Posts each body to the shift endpoint for company 2 and unwraps the nested "caixa"
            // map, so every action's result is read the same way.
            Func<object, Dictionary<string, object>> caixa = corpo => ApiEvledor.Mapa(ApiEvledor.Requisitar("POST", "/api/pdv/app/caixa", corpo, token, 2), "caixa");

            var aberto = caixa(new { acao = "abrir", empresaId = 2, pcNome = Environment.MachineName, versao = "1.2.0", fundoTroco = 150m });
            int id = ApiEvledor.Int(aberto, "id");
            Assert.Equal(150m, ApiEvledor.Dec(aberto, "fundo_inicial"));
            // Supply and withdrawal both reference the id returned on opening; closing must then
            // report them as 50.5 in and 30 out.
            caixa(new { acao = "suprimento", empresaId = 2, caixaId = (int?)id, valor = 50.5m });
            caixa(new { acao = "sangria", empresaId = 2, caixaId = (int?)id, valor = 30m });
            var fechado = caixa(new { acao = "fechar", empresaId = 2, caixaId = (int?)id });
            Assert.Equal(id, ApiEvledor.Int(fechado, "id"));
            Assert.Equal(50.5m, ApiEvledor.Dec(fechado, "total_suprimentos"));
            Assert.Equal(30m, ApiEvledor.Dec(fechado, "total_sangrias"));
        }

        [Fact]
        public void Leitores_DaoOPadraoEConvertemSemCultura()
        {
            // The map mixes a null value, numeric and boolean text, a decimal, and an array
            // holding one map and one integer.
            var m = new Dictionary<string, object> { { "n", null }, { "s", "12.5" }, { "b", "true" }, { "i", 7m }, { "l", new object[] { new Dictionary<string, object>(), 3 } } };
            Assert.Equal("x", ApiEvledor.Str(null, "s", "x"));
            Assert.Equal(4, ApiEvledor.Int(m, "falta", 4));
            Assert.Equal(2m, ApiEvledor.Dec(m, "n", 2m));
            // The text "12.5" must parse with a dot as the decimal separator, whatever the current
            // culture.
            Assert.Equal(12.5m, ApiEvledor.Dec(m, "s"));
            Assert.True(ApiEvledor.Bool(m, "b"));
            Assert.Equal("7", ApiEvledor.Str(m, "i"));
            // Lista must keep only one of the array's two entries, and a missing key must give an
            // empty list rather than null.
            Assert.Single(ApiEvledor.Lista(m, "l"));
            Assert.Empty(ApiEvledor.Lista(m, "falta"));
            // Mapa returns null when the stored value is not a map.
            Assert.Null(ApiEvledor.Mapa(m, "s"));
        }

        [Fact]
        public void Erros_DanfeDesconhecidaRespostaSemJsonEServidorFora()
        {
            // No token is sent; the unknown id must be rejected with a message that names it.
            var ex = Assert.Throws<Exception>(() => ApiEvledor.BaixarDanfe(999999, null, 1));
            Assert.Equal("Documento 999999 não encontrado.", ex.Message);
            // A route that does not answer with JSON surfaces as this fixed message.
            ex = Assert.Throws<Exception>(() => ApiEvledor.Requisitar("GET", "/api/pdv/app/inexistente", null, null));
            Assert.Equal("Resposta inválida do Evledor ERP.", ex.Message);

            // The variable is changed for the whole process, so it is saved first and restored in
            // finally for the tests that run afterwards.
            string url = Environment.GetEnvironmentVariable("EVLEDOR_URL");
            try
            {
                // Nothing answers on port 1, so the call fails, and the message must include the
                // address that was tried.
                Environment.SetEnvironmentVariable("EVLEDOR_URL", "http://localhost:1");
                ex = Assert.Throws<Exception>(() => ApiEvledor.Requisitar("POST", "/api/pdv/app/login", new { email = "a", senha = "b" }, null));
                Assert.StartsWith("Não foi possível falar com o Evledor ERP (http://localhost:1)", ex.Message);
            }
            finally { Environment.SetEnvironmentVariable("EVLEDOR_URL", url); }
        }
    }
}
