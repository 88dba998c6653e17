using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace RalnoLix
{
    // ================= HARDWARE/WINDOWS NATIVO =================
    // RAW para impressoras USB/Bluetooth/LAN via driver do Windows, balança em COM/USB e PIX por QR Code local.

    internal static class HardwareWindows
    {
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// Sends bytes as a RAW job through the Windows spooler, bypassing the driver's rendering,
        /// so ESC/POS commands reach the printer unchanged.
        /// </summary>
        public static void EnviarBytesImpressora(string impressora, string docNome, byte[] dados)
        {
            if (string.IsNullOrWhiteSpace(impressora)) throw new Exception("Selecione uma impressora em Equipamentos (F10).");
            IntPtr h;
            // Each handle and phase opened below is closed in reverse order in finally blocks, so
            // a failed write still ends the page, the document and the printer handle.
            if (!OpenPrinter(impressora, out h, IntPtr.Zero)) throw new Exception("Não foi possível abrir a impressora '" + impressora + "' no Windows.");
            try
            {
                var di = new DOCINFOA { pDocName = docNome, pDataType = "RAW" };
                if (!StartDocPrinter(h, 1, di)) throw new Exception("Falha ao iniciar documento RAW.");
                try
                {
                    if (!StartPagePrinter(h)) throw new Exception("Falha ao iniciar página RAW.");
                    try
                    {
                        // The buffer is allocated in unmanaged memory because WritePrinter takes a
                        // raw pointer; it is freed even when the write fails.
                        IntPtr p = Marshal.AllocCoTaskMem(dados.Length);
                        try
                        {
                            Marshal.Copy(dados, 0, p, dados.Length);
                            int w;
                            if (!WritePrinter(h, p, dados.Length, out w)) throw new Exception("Falha ao enviar bytes ESC/POS para a impressora.");
                        }
                        finally { Marshal.FreeCoTaskMem(p); }
                    }
                    finally { EndPagePrinter(h); }
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        public static void ImprimirEscPos(string impressora, string[] linhas, bool abrirGaveta)
        {
            using (var ms = new MemoryStream())
            {
                // ESC @ resets the printer so formatting left over from an earlier job does not
                // carry into this receipt.
                ms.Write(new byte[] { 27, 64 }, 0, 2);
                foreach (var l in linhas)
                {
                    // Text is stripped of accents and non-ASCII before ASCII encoding, otherwise
                    // accented letters would be sent as '?'.
                    var b = Encoding.ASCII.GetBytes(SemAcentos(l ?? "") + "\r\n");
                    ms.Write(b, 0, b.Length);
                }
                // Three line feeds push the last line past the cutter, then GS V 66 3 does a
                // partial cut after feeding.
                ms.Write(new byte[] { 10, 10, 10, 29, 86, 66, 3 }, 0, 7);
                // ESC p 0 25 250 pulses drawer pin 2; it comes after the cut so the drawer opens
                // once the receipt is done.
                if (abrirGaveta) ms.Write(new byte[] { 27, 112, 0, 25, 250 }, 0, 5);
                EnviarBytesImpressora(impressora, "RalnoLix - Cupom", ms.ToArray());
            }
        }

        public static void AbrirGaveta(string impressora)
        {
            EnviarBytesImpressora(impressora, "RalnoLix - Gaveta", new byte[] { 27, 112, 0, 25, 250 });
        }

        public static List<string> ListarImpressoras()
        {
            var list = new List<string>();
            foreach (string s in System.Drawing.Printing.PrinterSettings.InstalledPrinters) list.Add(s);
            return list;
        }

        public static List<KeyValuePair<string,string>> ListarPortasSeriais()
        {
            var res = new List<KeyValuePair<string,string>>();
            var mapa = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Maps COM names to their friendly device names. WMI failure is ignored so the
                // plain port list from GetPortNames is still returned.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                foreach (System.Management.ManagementObject mo in s.Get())
                {
                    string nome = Convert.ToString(mo["Name"]) ?? "";
                    var m = Regex.Match(nome, @"\((COM\d+)\)", RegexOptions.IgnoreCase);
                    if (m.Success) mapa[m.Groups[1].Value.ToUpperInvariant()] = nome;
                }
            }
            catch { }
            foreach (string porta in SerialPort.GetPortNames())
            {
                string desc;
                // Ports with no WMI match fall back to their bare name as description.
                mapa.TryGetValue(porta.ToUpperInvariant(), out desc);
                res.Add(new KeyValuePair<string,string>(porta, string.IsNullOrWhiteSpace(desc) ? porta : desc));
            }
            return res;
        }

        public static List<string> ListarUsbEBluetooth()
        {
            var res = new List<string>();
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT Name, PNPClass FROM Win32_PnPEntity WHERE Status='OK' AND (PNPClass='Bluetooth' OR PNPClass='HIDClass' OR PNPClass='Ports' OR PNPClass='Printer')"))
                foreach (System.Management.ManagementObject mo in s.Get())
                {
                    string nome = Convert.ToString(mo["Name"]) ?? "";
                    string cls = Convert.ToString(mo["PNPClass"]) ?? "";
                    // Names containing "System" are dropped, and the list stops at 30 entries to
                    // keep the device view short.
                    if (!string.IsNullOrWhiteSpace(nome) && nome.IndexOf("System", StringComparison.OrdinalIgnoreCase) < 0) res.Add("[" + cls + "] " + nome);
                    if (res.Count >= 30) break;
                }
            }
            catch { }
            return res;
        }

        public static decimal LerPesoBalanca(string porta, int baudRate)
        {
            using (var sp = new SerialPort(porta, baudRate, Parity.None, 8, StopBits.One))
            {
                sp.ReadTimeout = 2000; sp.WriteTimeout = 2000;
                sp.Open();
                sp.DiscardInBuffer();
                // Sends ENQ (0x05) to ask the scale for a reading; input is discarded first so
                // stale bytes from earlier readings are not parsed.
                sp.Write(new byte[] { 5 }, 0, 1);
                // The scale answers asynchronously; ReadExisting does not wait, so this pause is
                // the only window for the reply to arrive.
                Thread.Sleep(250);
                string resp = sp.ReadExisting();
                // Takes the first run of 5 or 6 digits as grams; "012345" gives 12.345 kg. A reply
                // with no such run is treated as unstable weight.
                var m = Regex.Match(resp ?? "", @"(\d{5,6})");
                if (!m.Success) throw new Exception("A balança não enviou peso estável na porta " + porta + ".");
                return Math.Round(decimal.Parse(m.Groups[1].Value) / 1000m, 3);
            }
        }

        public static void Bip(bool ok)
        {
            // The beep runs on a pool thread because Console.Beep blocks for its duration; errors
            // are swallowed since some machines have no beeper.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Console.Beep(ok ? 1760 : 280, ok ? 65 : 180); } catch { }
            });
        }

        public static string GerarCodigoPix(string chave, string nome, string cidade, decimal valor)
        {
            // Without a key there is no payable Pix code, so callers get an empty string instead
            // of a payload.
            if (string.IsNullOrWhiteSpace(chave)) return "";
            // EMV TLV: two-digit id, two-digit length, value. Lengths count chars, so values must
            // stay under 100 chars; tlv("05", "RALNOLIX") gives "0508RALNOLIX".
            Func<string,string,string> tlv = (id, v) => id + v.Length.ToString("00") + v;
            string nomePix = SemAcentos(nome).ToUpperInvariant();
            // Merchant name is capped at 25 chars and city at 15, the field limits of the Pix
            // static QR layout.
            if (nomePix.Length > 25) nomePix = nomePix.Substring(0, 25);
            if (string.IsNullOrWhiteSpace(nomePix)) nomePix = "LOJA";
            string cidadePix = SemAcentos(cidade).ToUpperInvariant();
            if (cidadePix.Length > 15) cidadePix = cidadePix.Substring(0, 15);
            if (string.IsNullOrWhiteSpace(cidadePix)) cidadePix = "BRASIL";
            string merchantAccount = tlv("00", "br.gov.bcb.pix") + tlv("01", chave.Trim());
            string payload = tlv("00", "01") + tlv("26", merchantAccount) + tlv("52", "0000") + tlv("53", "986");
            // Tag 54 (amount) is left out when valor is zero or negative, producing a QR where the
            // payer types the amount. Invariant culture keeps the dot decimal, e.g. 12.5 becomes
            // "12.50".
            if (valor > 0) payload += tlv("54", valor.ToString("0.00", CultureInfo.InvariantCulture));
            payload += tlv("58", "BR") + tlv("59", nomePix) + tlv("60", cidadePix) + tlv("62", tlv("05", "RALNOLIX"));
            // The CRC tag id and length go in before computing the CRC, because the checksum
            // covers them too.
            payload += "6304";
            return payload + Crc16Ccitt(payload);
        }

        private static string Crc16Ccitt(string payload)
        {
            // CRC-16/CCITT-FALSE over the whole payload, including the trailing "6304" tag and
            // length, as the Pix EMV format requires. Each char is treated as one byte, so the
            // payload must be ASCII only, which SemAcentos and the fixed tags ensure for
            // everything but the key.
            int crc = 0xFFFF;
            foreach (char ch in payload)
            {
                // The char is shifted into the high byte, then eight shifts with polynomial
                // 0x1021; the mask keeps crc within 16 bits so the int never grows past 0xFFFF.
                crc ^= ch << 8;
                for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            // Always four uppercase hex digits, zero padded, e.g. 0x0A3F becomes "0A3F", which is
            // the fixed length declared by "6304".
            return crc.ToString("X4");
        }

        public static string SemAcentos(string texto)
        {
            string n = (texto ?? "").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            // FormD splits accented letters into base letter plus mark; marks and any other char
            // above 127 are dropped, so "São" becomes "Sao".
            foreach (char ch in n) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && ch <= 127) sb.Append(ch);
            return sb.ToString();
        }
    }

    // ================= TELAS NATIVAS (ACESSO) =================

    internal class JanelaLogin : Window
    {
        private readonly TextBox _txtEmail; private readonly PasswordBox _txtSenha;
        private readonly Button _btnEntrar; private readonly Border _boxErro;
        private readonly TextBlock _txtErro;
        private readonly ConfigLocal _cfg;
        public SessaoPdv Sessao { get; private set; }

        public JanelaLogin()
        {
            _cfg = Armazenamento.LerConfig();
            Title = "RalnoLix · Acesso do operador";
            Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = DesignSystem.Papel;

            var card = new Border { Margin = new Thickness(28), Padding = new Thickness(28), Background = DesignSystem.Superficie, BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Effect = DesignSystem.SombraCard() };
            var sp = new StackPanel();

            var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            logoRow.Children.Add(DesignSystem.CriarLogoPequena());
            logoRow.Children.Add(new TextBlock { Text = "RalnoLix", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            sp.Children.Add(logoRow);

            sp.Children.Add(new TextBlock { Text = "Acesso do operador de caixa", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta });
            sp.Children.Add(new TextBlock { Text = "Entre com seu e-mail e senha do Evledor ERP. Aplicativo nativo para Windows com acesso direto a USB, Bluetooth, balança e impressora.", FontSize = 12.5, Foreground = DesignSystem.Suave, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 20) });

            sp.Children.Add(new TextBlock { Text = "E-mail do operador", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = DesignSystem.Tinta, Margin = new Thickness(0, 0, 0, 6) });
            _txtEmail = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], Text = _cfg.UltimoEmail, Margin = new Thickness(0, 0, 0, 14) };
            sp.Children.Add(_txtEmail);

            sp.Children.Add(new TextBlock { Text = "Senha", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = DesignSystem.Tinta, Margin = new Thickness(0, 0, 0, 6) });
            _txtSenha = new PasswordBox { Style = (Style)Application.Current.Resources["CampoSenha"], Margin = new Thickness(0, 0, 0, 16) };
            sp.Children.Add(_txtSenha);

            _txtErro = new TextBlock { FontSize = 12, Foreground = DesignSystem.Erro, TextWrapping = TextWrapping.Wrap };
            _boxErro = new Border { Background = DesignSystem.ErroSuave, BorderBrush = DesignSystem.Erro, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed, Child = _txtErro };
            sp.Children.Add(_boxErro);

            _btnEntrar = new Button { Content = "Entrar no caixa", Style = (Style)Application.Current.Resources["BtnPrimario"], IsDefault = true };
            _btnEntrar.Click += (s, e) => Entrar();
            sp.Children.Add(_btnEntrar);

            sp.Children.Add(new TextBlock { Text = "RalnoLix v1.2.0 · Nativo Windows (sem navegador)", FontSize = 11, Foreground = DesignSystem.Tenue, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) });
            card.Child = sp;
            Content = card;
            // Focus goes to the password when the last e-mail was remembered, so the operator only
            // types the password.
            Loaded += (s, e) => { if (string.IsNullOrWhiteSpace(_txtEmail.Text)) _txtEmail.Focus(); else _txtSenha.Focus(); };
        }

        private void Entrar()
        {
            string email = _txtEmail.Text.Trim();
            string senha = _txtSenha.Password;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(senha)) { MostrarErro("Informe o e-mail e a senha do operador."); return; }
            // The button is disabled while the request runs so a double click or Enter cannot send
            // two logins at once.
            _btnEntrar.IsEnabled = false; _btnEntrar.Content = "Entrando...";
            _boxErro.Visibility = Visibility.Collapsed;
            // Login and catalog load run off the UI thread; all control updates go back through
            // Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var resp = ApiEvledor.Requisitar("POST", "/api/pdv/app/login", new { email, senha }, null);
                    if (!ApiEvledor.Bool(resp, "ok")) throw new Exception(ApiEvledor.Str(resp, "erro", "E-mail ou senha incorretos."));
                    string token = ApiEvledor.Str(resp, "accessToken");
                    var empresas = ApiEvledor.Lista(resp, "empresas");
                    // Only the first company returned is used; with none, empresaId is 0 and the
                    // catalog request decides the outcome.
                    int empresaId = empresas.Count > 0 ? ApiEvledor.Int(empresas[0], "id") : 0;
                    var cat = ApiEvledor.Requisitar("GET", "/api/pdv/app/catalogo?empresa_id=" + empresaId, null, token, empresaId);
                    if (!ApiEvledor.Bool(cat, "ok")) throw new Exception(ApiEvledor.Str(cat, "erro", "Falha ao carregar empresa."));
                    var emp = ApiEvledor.Mapa(cat, "empresa");
                    // Missing operator name falls back to the part of the e-mail before '@';
                    // missing environment defaults to "homologacao".
                    var sessao = new SessaoPdv {
                        AccessToken = token, Operador = ApiEvledor.Str(cat, "operador", email.Split('@')[0]), Email = email,
                        Organizacao = ApiEvledor.Str(resp, "organizacao"), EmpresaId = ApiEvledor.Int(emp, "id", empresaId), EmpresaNome = ApiEvledor.Str(emp, "nome"),
                        EmpresaCnpj = ApiEvledor.Str(emp, "cnpj"), EmpresaCidade = ApiEvledor.Str(emp, "cidade", "BRASIL"), EmpresaUf = ApiEvledor.Str(emp, "uf"),
                        Ambiente = ApiEvledor.Str(emp, "ambiente", "homologacao"), PermiteNegativo = ApiEvledor.Bool(emp, "permiteNegativo"),
                        TemCertificado = ApiEvledor.Bool(cat, "temCertificado"), PodeFaturar = ApiEvledor.Bool(cat, "podeFaturar"), PodeEmitir = ApiEvledor.Bool(cat, "podeEmitir"),
                    };
                    // The e-mail is saved only after both requests succeed, so a failed login
                    // never replaces the remembered address.
                    _cfg.UltimoEmail = email;
                    Armazenamento.SalvarConfig(_cfg);
                    Dispatcher.Invoke(() => { Sessao = sessao; DialogResult = true; Close(); });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => { _btnEntrar.IsEnabled = true; _btnEntrar.Content = "Entrar no caixa"; MostrarErro(ex.Message); });
                }
            });
        }

        private void MostrarErro(string msg) { _txtErro.Text = msg; _boxErro.Visibility = Visibility.Visible; }
    }
}
