// Stand-in for the shop's Evledor ERP server, which can't be had here. It answers the calls of
// shared/api.md from dados.json, for real: tokens, cash registers, orders, notes and stock live in
// memory for the run. SEFAZ and the DANFE renderer aren't rebuilt: a note that may be sent is
// authorised here, and its DANFE is a plain one-page PDF.
// Start: dotnet run --project stubs/EvledorErp [-- --urls http://localhost:PORT]
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

// Serves the point-of-sale API from one Erp object built over dados.json, and each handler takes a
// lock on that object, so requests change its state one at a time. Login matches an operator by
// trimmed, case-insensitive e-mail and exact password, then returns a new GUID token. The
// catalogue, cash-register and sale calls need that token as a Bearer header and a company the
// operator is linked to. The catalogue reads that company from the empresa_id query value, and the
// other two read it from the X-Empresa-Id header. A sale lowers product stock inside the parsed
// JSON itself, adds its total to the company's open register when there is one, and files a
// document whose id the DANFE call later turns into a PDF. Authorised notes are numbered from 1,
// counted separately for each company and model.
var app = WebApplication.CreateBuilder(args).Build();
var erp = new Erp(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json"))));

app.MapPost("/api/pdv/app/login", async (HttpRequest req) => erp.Login(await Erp.Corpo(req)));
app.MapGet("/api/pdv/app/catalogo", (HttpRequest req) => erp.Catalogo(req));
app.MapPost("/api/pdv/app/caixa", async (HttpRequest req) => erp.Caixa(req, await Erp.Corpo(req)));
app.MapPost("/api/pdv/app/venda", async (HttpRequest req) => erp.Venda(req, await Erp.Corpo(req)));
app.MapGet("/api/pdv/app/danfe", (HttpRequest req) => erp.Danfe(req));

app.Run(app.Configuration["urls"] ?? "http://localhost:5080");

class Caixa
{
    public int Id;
    public decimal FundoInicial, TotalVendas, TotalSuprimentos, TotalSangrias;
    public int QuantidadeVendas;
    public DateTime UltimoPing = DateTime.Now;
}

class Documento
{
    public int Id, PedidoId, Numero;
    public JsonNode Empresa;
    public string Modelo, Status, Chave;
    public List<string> Itens = new();
    public decimal Total;
}

class Erp
{
    static readonly CultureInfo PtBr = new("pt-BR");
    static readonly Dictionary<string, string> CodigosUf = new()
    {
        ["RO"] = "11", ["AC"] = "12", ["AM"] = "13", ["RR"] = "14", ["PA"] = "15", ["AP"] = "16", ["TO"] = "17",
        ["MA"] = "21", ["PI"] = "22", ["CE"] = "23", ["RN"] = "24", ["PB"] = "25", ["PE"] = "26", ["AL"] = "27", ["SE"] = "28", ["BA"] = "29",
        ["MG"] = "31", ["ES"] = "32", ["RJ"] = "33", ["SP"] = "35", ["PR"] = "41", ["SC"] = "42", ["RS"] = "43",
        ["MS"] = "50", ["MT"] = "51", ["GO"] = "52", ["DF"] = "53",
    };

    readonly JsonNode dados;
    readonly Dictionary<string, JsonNode> tokens = new();
    readonly Dictionary<int, Caixa> caixasAbertos = new();
    readonly Dictionary<int, Documento> documentos = new();
    readonly Dictionary<string, int> ultimoNumero = new();
    readonly Random aleatorio = new();
    int ultimoCaixa, ultimoPedido;

    public Erp(JsonNode dados) { this.dados = dados; }

    public static async Task<JsonNode> Corpo(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    static IResult Falha(int status, string erro) => Results.Json(new { ok = false, erro }, statusCode: status);
    static decimal Dec(JsonNode n) => n == null ? 0 : n.GetValue<decimal>();
    static bool Sim(JsonNode n) => n != null && n.GetValue<bool>();

    public IResult Login(JsonNode corpo)
    {
        string email = (string)corpo["email"] ?? "", senha = (string)corpo["senha"] ?? "";
        lock (this)
        {
            var op = dados["operadores"].AsArray().FirstOrDefault(o => string.Equals((string)o["email"], email.Trim(), StringComparison.OrdinalIgnoreCase) && (string)o["senha"] == senha);
            if (op == null) return Falha(401, "E-mail ou senha incorretos.");
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = op;
            var empresas = op["empresas"].AsArray().Select(id => Empresa((int)id)).Select(e => new { id = (int)e["id"], nome = (string)e["nome"] });
            return Results.Json(new { ok = true, accessToken = token, organizacao = (string)dados["organizacao"], empresas });
        }
    }

    public IResult Catalogo(HttpRequest req)
    {
        lock (this)
        {
            int.TryParse(req.Query["empresa_id"], out int empresaId);
            var erro = Autorizar(req, empresaId, out var op, out var emp);
            if (erro != null) return erro;
            return Results.Json(new
            {
                ok = true, operador = (string)op["nome"], temCertificado = Sim(emp["temCertificado"]),
                podeFaturar = Sim(op["podeFaturar"]), podeEmitir = Sim(op["podeEmitir"]),
                empresa = new { id = empresaId, nome = (string)emp["nome"], cnpj = (string)emp["cnpj"], cidade = (string)emp["cidade"], uf = (string)emp["uf"], ambiente = (string)emp["ambiente"], permiteNegativo = Sim(emp["permiteNegativo"]) },
                produtos = emp["produtos"].DeepClone(), formas = dados["formas"].DeepClone(),
            });
        }
    }

    public IResult Caixa(HttpRequest req, JsonNode corpo)
    {
        lock (this)
        {
            int empresaId = EmpresaDoCabecalho(req);
            var erro = Autorizar(req, empresaId, out _, out _);
            if (erro != null) return erro;
            string acao = (string)corpo["acao"];
            caixasAbertos.TryGetValue(empresaId, out var caixa);
            if (acao == "abrir")
            {
                if (caixa == null)
                    caixasAbertos[empresaId] = caixa = new Caixa { Id = ++ultimoCaixa, FundoInicial = Dec(corpo["fundo_inicial"] ?? corpo["fundoTroco"]) };
            }
            else if (acao is "suprimento" or "sangria" or "fechar" or "ping")
            {
                if (caixa == null) return Falha(409, "Nenhum caixa aberto para esta empresa.");
                if (acao == "suprimento") caixa.TotalSuprimentos += Dec(corpo["valor"]);
                else if (acao == "sangria") caixa.TotalSangrias += Dec(corpo["valor"]);
                else if (acao == "fechar") caixasAbertos.Remove(empresaId);
                else caixa.UltimoPing = DateTime.Now;
            }
            else return Falha(400, "Ação de caixa desconhecida: " + acao + ".");
            return Results.Json(new
            {
                ok = true,
                caixa = new { id = caixa.Id, fundo_inicial = caixa.FundoInicial, total_vendas = caixa.TotalVendas, quantidade_vendas = caixa.QuantidadeVendas, total_suprimentos = caixa.TotalSuprimentos, total_sangrias = caixa.TotalSangrias },
            });
        }
    }

    public IResult Venda(HttpRequest req, JsonNode corpo)
    {
        lock (this)
        {
            int empresaId = EmpresaDoCabecalho(req);
            var erro = Autorizar(req, empresaId, out var op, out var emp);
            if (erro != null) return erro;
            if (!Sim(op["podeFaturar"])) return Falha(403, "Usuário sem permissão para faturar vendas.");
            var forma = dados["formas"].AsArray().FirstOrDefault(f => (int)f["id"] == (int?)corpo["formaPagamentoId"]);
            if (forma == null) return Falha(400, "Forma de pagamento desconhecida.");

            var itens = new List<(JsonNode produto, decimal quantidade, decimal subtotal)>();
            foreach (var i in corpo["itens"]?.AsArray() ?? new JsonArray())
            {
                var produto = emp["produtos"].AsArray().FirstOrDefault(p => (int)p["id"] == (int?)i["produtoId"]);
                if (produto == null) return Falha(400, "Produto " + i["produtoId"] + " não encontrado.");
                itens.Add((produto, Dec(i["quantidade"]), Math.Round(Dec(i["quantidade"]) * Dec(i["valorUnitario"]), 2)));
            }
            if (itens.Count == 0) return Falha(400, "A venda não tem itens.");
            // Lines of the same product are added up before they are held against its stock.
            foreach (var g in itens.GroupBy(i => i.produto))
                if (Sim(g.Key["movimentaEstoque"]) && !Sim(emp["permiteNegativo"]) && g.Sum(i => i.quantidade) > Dec(g.Key["estoque"]))
                    return Falha(409, "Estoque insuficiente para \"" + (string)g.Key["nome"] + "\" (saldo " + Dec(g.Key["estoque"]).ToString("0.###", PtBr) + ").");

            foreach (var (produto, quantidade, _) in itens)
                if (Sim(produto["movimentaEstoque"])) produto["estoque"] = Dec(produto["estoque"]) - quantidade;
            decimal total = itens.Sum(i => i.subtotal) - Dec(corpo["desconto"]);
            if (caixasAbertos.TryGetValue(empresaId, out var caixa)) { caixa.TotalVendas += total; caixa.QuantidadeVendas++; }

            string modelo = (string)corpo["modelo"] == "55" ? "55" : "65";
            var doc = new Documento { Id = documentos.Count + 1, PedidoId = ++ultimoPedido, Empresa = emp, Modelo = modelo, Status = "rascunho", Total = total };
            doc.Itens.AddRange(itens.Select(i => i.quantidade.ToString("0.###", PtBr) + " x " + (string)i.produto["nome"] + " = R$ " + i.subtotal.ToString("N2", PtBr)));
            documentos[doc.Id] = doc;

            string motivo = null;
            if (Sim(corpo["emitirDocumento"]))
            {
                if (!Sim(emp["temCertificado"])) motivo = "Empresa sem certificado digital A1: nota guardada como rascunho.";
                else if (!Sim(op["podeEmitir"])) motivo = "Usuário sem permissão para emitir notas: nota guardada como rascunho.";
                else
                {
                    string serie = empresaId + ":" + modelo;
                    ultimoNumero[serie] = doc.Numero = ultimoNumero.GetValueOrDefault(serie) + 1;
                    doc.Chave = ChaveAcesso(emp, modelo, doc.Numero);
                    doc.Status = "autorizado";
                    motivo = "Autorizado o uso da " + (modelo == "65" ? "NFC-e" : "NF-e");
                }
            }
            decimal troco = Dec(corpo["valorRecebido"]) - total;
            return Results.Json(new
            {
                ok = true, pedidoId = doc.PedidoId, documentoId = doc.Id, statusNota = doc.Status,
                numeroNota = doc.Numero > 0 ? (int?)doc.Numero : null, chaveAcesso = doc.Chave, motivoSefaz = motivo, troco = troco > 0 ? troco : 0,
            });
        }
    }

    public IResult Danfe(HttpRequest req)
    {
        lock (this)
        {
            int.TryParse(req.Query["documento_id"], out int id);
            if (!documentos.TryGetValue(id, out var doc)) return Falha(404, "Documento " + id + " não encontrado.");
            var linhas = new List<string>
            {
                "DANFE " + (doc.Modelo == "65" ? "NFC-e" : "NF-e") + " - documento auxiliar (stand-in, sem valor fiscal)",
                (string)doc.Empresa["nome"] + " - CNPJ " + (string)doc.Empresa["cnpj"],
                (string)doc.Empresa["cidade"] + " / " + (string)doc.Empresa["uf"],
                "Modelo " + doc.Modelo + "  Serie 1  Numero " + doc.Numero + "  [" + doc.Status.ToUpperInvariant() + "]",
                "Chave de acesso: " + (doc.Chave ?? "-"),
                "Pedido " + doc.PedidoId,
                "",
            };
            linhas.AddRange(doc.Itens);
            linhas.Add("");
            linhas.Add("TOTAL: R$ " + doc.Total.ToString("N2", PtBr));
            return Results.File(Pdf(linhas), "application/pdf", "DANFE_" + id + ".pdf");
        }
    }

    static int EmpresaDoCabecalho(HttpRequest req)
    {
        int.TryParse(req.Headers["X-Empresa-Id"], out int id);
        return id;
    }

    JsonNode Empresa(int id) => dados["empresas"].AsArray().FirstOrDefault(e => (int)e["id"] == id);

    IResult Autorizar(HttpRequest req, int empresaId, out JsonNode op, out JsonNode emp)
    {
        string auth = req.Headers.Authorization.ToString();
        emp = null;
        if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7).Trim(), out op))
        {
            op = null;
            return Falha(401, "Sessão inválida ou expirada. Entre novamente.");
        }
        if (!op["empresas"].AsArray().Any(e => (int)e == empresaId)) return Falha(403, "Empresa não autorizada para este usuário.");
        emp = Empresa(empresaId);
        return null;
    }

    // UF code, year and month, CNPJ, model, series, number, emission type 1, a numeric code and
    // its modulo-11 check digit: 44 digits.
    string ChaveAcesso(JsonNode emp, string modelo, int numero)
    {
        string chave = CodigosUf[(string)emp["uf"]] + DateTime.Now.ToString("yyMM") + (string)emp["cnpj"] + modelo + "001"
            + numero.ToString("D9") + "1" + aleatorio.Next(10000000, 100000000).ToString();
        int soma = 0, peso = 2;
        for (int i = chave.Length - 1; i >= 0; i--)
        {
            soma += (chave[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        int resto = soma % 11;
        return chave + (resto < 2 ? 0 : 11 - resto);
    }

    static byte[] Pdf(List<string> linhas)
    {
        var texto = new StringBuilder("BT /F1 10 Tf 50 800 Td 15 TL\n");
        foreach (var l in linhas) texto.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        texto.Append("ET");
        var objetos = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Length " + texto.Length + " >>\nstream\n" + texto + "\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var posicoes = new List<int>();
        for (int i = 0; i < objetos.Length; i++)
        {
            posicoes.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objetos.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (int p in posicoes) pdf.Append(p.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objetos.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        // Latin-1 keeps one byte a character, so the offsets above are byte offsets.
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
