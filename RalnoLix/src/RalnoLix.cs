/*
 * Holds the native Windows side of a point-of-sale client, together with its login flow, local
 * storage, server client and shared look. Main merges the styles from DesignSystem first, because
 * the windows fetch styles by key from the application resources, and then loops between
 * JanelaLogin and the sale window. JanelaLogin reads the stored config, calls ApiEvledor twice on
 * a pool thread (login, then the catalog of the first company) and turns both JSON replies into a
 * SessaoPdv through the typed readers. Armazenamento keeps the config and a per-company shift as
 * JSON files. HardwareWindows sends raw bytes through the spooler, reads a serial scale, lists
 * devices and builds a PIX copy-and-paste payload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Media.Effects;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RalnoLix
{
    // ================= HARDWARE/WINDOWS NATIVO =================
    // RAW para impressoras USB/Bluetooth/LAN via driver do Windows, balança em COM/USB e PIX por QR Code local.

    internal static class HardwareWindows
    {
        /// <summary>
        /// Spooler entry points, using the ANSI ones for the string arguments. Each returns false
        /// on failure, and SetLastError keeps the error code.
        /// </summary>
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
        /// <summary>
        /// Mirrors the native DOC_INFO_1 layout field for field, so the order of these three fields
        /// must not change. A null pOutputFile sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// Wraps one raw job in open, start document, start page and write, and closes each in
        /// reverse order through nested finally blocks. A failed write therefore still ends the
        /// page, ends the document and closes the handle. An empty printer name fails before
        /// anything is opened. Any step that returns false becomes an exception with a Portuguese
        /// message for the caller to show.
        /// </summary>
        public static void EnviarBytesImpressora(string impressora, string docNome, byte[] dados)
        {
            if (string.IsNullOrWhiteSpace(impressora)) throw new Exception("Selecione uma impressora em Equipamentos (F10).");
            IntPtr h;
            if (!OpenPrinter(impressora, out h, IntPtr.Zero)) throw new Exception("Não foi possível abrir a impressora '" + impressora + "' no Windows.");
            try
            {
                // Level 1 with the "RAW" data type makes the spooler hand the bytes to the device
                // unchanged, so the printer's own command set reaches it.
                var di = new DOCINFOA { pDocName = docNome, pDataType = "RAW" };
                if (!StartDocPrinter(h, 1, di)) throw new Exception("Falha ao iniciar documento RAW.");
                try
                {
                    if (!StartPagePrinter(h)) throw new Exception("Falha ao iniciar página RAW.");
                    try
                    {
                        // WritePrinter takes a native pointer, so the bytes are copied into a
                        // block from the COM task allocator. The finally releases that block even
                        // when the write fails.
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

        /// <summary>
        /// Builds a whole receipt in memory and sends it as one job. The job holds a fixed two-byte
        /// prefix, every line as ASCII ending in CRLF, and a fixed tail. When abrirGaveta is true
        /// it also carries the same five bytes that AbrirGaveta sends.
        /// </summary>
        public static void ImprimirEscPos(string impressora, string[] linhas, bool abrirGaveta)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { 27, 64 }, 0, 2);
                foreach (var l in linhas)
                {
                    // SemAcentos leaves only chars up to 127, so ASCII encoding maps every char
                    // one to one, and a null line prints as an empty line. For example, "Pão de
                    // queijo" goes out as "Pao de queijo".
                    var b = Encoding.ASCII.GetBytes(SemAcentos(l ?? "") + "\r\n");
                    ms.Write(b, 0, b.Length);
                }
                ms.Write(new byte[] { 10, 10, 10, 29, 86, 66, 3 }, 0, 7);
                // Appended after the tail, so the drawer bytes follow the receipt in the same job.
                if (abrirGaveta) ms.Write(new byte[] { 27, 112, 0, 25, 250 }, 0, 5);
                EnviarBytesImpressora(impressora, "RalnoLix - Cupom", ms.ToArray());
            }
        }

        /// <summary>
        /// Sends only the drawer bytes, as a job of their own: the same five bytes that
        /// ImprimirEscPos appends.
        /// </summary>
        public static void AbrirGaveta(string impressora)
        {
            EnviarBytesImpressora(impressora, "RalnoLix - Gaveta", new byte[] { 27, 112, 0, 25, 250 });
        }

        /// <summary>
        /// Returns the names as the spooler knows them, which is the form that
        /// EnviarBytesImpressora passes to OpenPrinter.
        /// </summary>
        public static List<string> ListarImpressoras()
        {
            var list = new List<string>();
            foreach (string s in System.Drawing.Printing.PrinterSettings.InstalledPrinters) list.Add(s);
            return list;
        }

        /// <summary>
        /// Pairs each serial port name with a readable device name when one is found. A WMI query
        /// collects the Plug and Play entries whose name holds "(COMn)" and keys them by the
        /// upper-cased port, so "USB Serial Device (COM3)" is stored under "COM3". Each name from
        /// SerialPort.GetPortNames then gets that description, or itself when there is none. Any
        /// WMI failure is swallowed, so the list still holds the plain port names.
        /// </summary>
        public static List<KeyValuePair<string,string>> ListarPortasSeriais()
        {
            var res = new List<KeyValuePair<string,string>>();
            var mapa = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                foreach (System.Management.ManagementObject mo in s.Get())
                {
                    string nome = Convert.ToString(mo["Name"]) ?? "";
                    var m = Regex.Match(nome, @"\((COM\d+)\)", RegexOptions.IgnoreCase);
                    // A later entry for the same port replaces an earlier one.
                    if (m.Success) mapa[m.Groups[1].Value.ToUpperInvariant()] = nome;
                }
            }
            catch { }
            // Only the ports that SerialPort reports appear, in its order. A WMI entry with no
            // matching port is dropped.
            foreach (string porta in SerialPort.GetPortNames())
            {
                string desc;
                mapa.TryGetValue(porta.ToUpperInvariant(), out desc);
                res.Add(new KeyValuePair<string,string>(porta, string.IsNullOrWhiteSpace(desc) ? porta : desc));
            }
            return res;
        }

        /// <summary>
        /// Lists up to 30 working devices of the Bluetooth, HID, port and printer classes, as
        /// "[class] name" strings for display. Names containing "System", in any case, are skipped.
        /// A WMI failure returns the entries gathered so far, or an empty list.
        /// </summary>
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
                    if (!string.IsNullOrWhiteSpace(nome) && nome.IndexOf("System", StringComparison.OrdinalIgnoreCase) < 0) res.Add("[" + cls + "] " + nome);
                    // Checked after every entry, so the loop stops as soon as the thirtieth line
                    // is added.
                    if (res.Count >= 30) break;
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Opens the port at 8 data bits, no parity and one stop bit, sends one request byte, waits
        /// 250 ms and parses whatever arrived. The first run of five or six digits is divided by
        /// 1000, so "012345" gives 12.345. A longer run is cut at six digits, so "0012345" gives
        /// 1.234. No match throws, and an open or write failure throws from SerialPort.
        /// </summary>
        public static decimal LerPesoBalanca(string porta, int baudRate)
        {
            // The using closes the port on every path, including the no-match throw, so the next
            // reading can open it again.
            using (var sp = new SerialPort(porta, baudRate, Parity.None, 8, StopBits.One))
            {
                sp.ReadTimeout = 2000; sp.WriteTimeout = 2000;
                sp.Open();
                // Drops bytes left over from an earlier reading so they are not parsed as this
                // one.
                sp.DiscardInBuffer();
                sp.Write(new byte[] { 5 }, 0, 1);
                Thread.Sleep(250);
                // ReadExisting does not wait. A scale that answers after the 250 ms sleep
                // therefore gives an empty string and the no-match error.
                string resp = sp.ReadExisting();
                var m = Regex.Match(resp ?? "", @"(\d{5,6})");
                if (!m.Success) throw new Exception("A balança não enviou peso estável na porta " + porta + ".");
                return Math.Round(decimal.Parse(m.Groups[1].Value) / 1000m, 3);
            }
        }

        /// <summary>
        /// Console.Beep blocks for its duration, so it runs on a pool thread and the caller never
        /// waits. A good result gives a short high tone (1760 Hz, 65 ms) and a failure a longer low
        /// one (280 Hz, 180 ms). Errors from Beep are swallowed.
        /// </summary>
        public static void Bip(bool ok)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Console.Beep(ok ? 1760 : 280, ok ? 65 : 180); } catch { }
            });
        }

        /// <summary>
        /// Builds the PIX copy-and-paste text as TLV fields followed by a CRC field, and a blank
        /// key gives "". The key is only trimmed. Name and city are stripped to ASCII, upper-cased
        /// and cut to 25 and 15 chars, so "São Paulo" gives "SAO PAULO". "LOJA" and "BRASIL" are
        /// used when nothing is left.
        /// </summary>
        public static string GerarCodigoPix(string chave, string nome, string cidade, decimal valor)
        {
            if (string.IsNullOrWhiteSpace(chave)) return "";
            // EMV TLV: two-digit id, two-digit length, value. Lengths count chars, so values must
            // stay under 100 chars; tlv("05", "RALNOLIX") gives "0508RALNOLIX".
            Func<string,string,string> tlv = (id, v) => id + v.Length.ToString("00") + v;
            string nomePix = SemAcentos(nome).ToUpperInvariant();
            if (nomePix.Length > 25) nomePix = nomePix.Substring(0, 25);
            if (string.IsNullOrWhiteSpace(nomePix)) nomePix = "LOJA";
            string cidadePix = SemAcentos(cidade).ToUpperInvariant();
            if (cidadePix.Length > 15) cidadePix = cidadePix.Substring(0, 15);
            if (string.IsNullOrWhiteSpace(cidadePix)) cidadePix = "BRASIL";
            // The domain and the key are nested TLVs inside field 26, so the length of field 26
            // counts the whole inner string.
            string merchantAccount = tlv("00", "br.gov.bcb.pix") + tlv("01", chave.Trim());
            string payload = tlv("00", "01") + tlv("26", merchantAccount) + tlv("52", "0000") + tlv("53", "986");
            // The amount field appears only for a positive value, always with two decimals and a
            // dot: 12.5 gives "540512.50". Zero or a negative value leaves the field out.
            if (valor > 0) payload += tlv("54", valor.ToString("0.00", CultureInfo.InvariantCulture));
            payload += tlv("58", "BR") + tlv("59", nomePix) + tlv("60", cidadePix) + tlv("62", tlv("05", "RALNOLIX"));
            // The id and length of the CRC field are appended before the checksum is computed. The
            // CRC therefore covers "6304" too, and its four hex digits close the string.
            payload += "6304";
            return payload + Crc16Ccitt(payload);
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and start value 0xFFFF. Each char is fed in from the high
        /// bit, the value is masked to 16 bits after every shift, and the result is returned as
        /// four upper-case hex digits padded with zeros.
        /// </summary>
        private static string Crc16Ccitt(string payload)
        {
            int crc = 0xFFFF;
            foreach (char ch in payload)
            {
                crc ^= ch << 8;
                for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc.ToString("X4");
        }

        /// <summary>
        /// Decomposes accented letters, keeps the base letter, and drops the combining marks and
        /// every other char above 127. "Açaí" gives "Acai", while "€" or "º" disappear. Null gives
        /// "".
        /// </summary>
        public static string SemAcentos(string texto)
        {
            string n = (texto ?? "").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in n) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && ch <= 127) sb.Append(ch);
            return sb.ToString();
        }
    }

    // ================= TELAS NATIVAS (ACESSO) =================

    internal class JanelaLogin : Window
    {
        /// <summary>
        /// Controls built in code and kept as fields so that Entrar and MostrarErro can read and
        /// change them after the constructor.
        /// </summary>
        private readonly TextBox _txtEmail; private readonly PasswordBox _txtSenha;
        private readonly Button _btnEntrar; private readonly Border _boxErro;
        private readonly TextBlock _txtErro;
        /// <summary>
        /// Config read once when the window is built. Entrar writes the last e-mail back into it
        /// and saves it.
        /// </summary>
        private readonly ConfigLocal _cfg;
        /// <summary>
        /// Set only on a successful login, just before the dialog closes with true. Main reads it
        /// after ShowDialog returns true.
        /// </summary>
        public SessaoPdv Sessao { get; private set; }

        /// <summary>
        /// Builds the whole form in code inside one card. The style lookups cast whatever
        /// Application.Current.Resources holds under each key, so CriarEstilos must be merged
        /// before this window is created.
        /// </summary>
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
            // Prefilled with the e-mail of the last successful login, taken from the config.
            _txtEmail = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], Text = _cfg.UltimoEmail, Margin = new Thickness(0, 0, 0, 14) };
            sp.Children.Add(_txtEmail);

            sp.Children.Add(new TextBlock { Text = "Senha", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = DesignSystem.Tinta, Margin = new Thickness(0, 0, 0, 6) });
            _txtSenha = new PasswordBox { Style = (Style)Application.Current.Resources["CampoSenha"], Margin = new Thickness(0, 0, 0, 16) };
            sp.Children.Add(_txtSenha);

            _txtErro = new TextBlock { FontSize = 12, Foreground = DesignSystem.Erro, TextWrapping = TextWrapping.Wrap };
            _boxErro = new Border { Background = DesignSystem.ErroSuave, BorderBrush = DesignSystem.Erro, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed, Child = _txtErro };
            sp.Children.Add(_boxErro);

            // IsDefault lets Enter in either field click this button and start Entrar.
            _btnEntrar = new Button { Content = "Entrar no caixa", Style = (Style)Application.Current.Resources["BtnPrimario"], IsDefault = true };
            _btnEntrar.Click += (s, e) => Entrar();
            sp.Children.Add(_btnEntrar);

            sp.Children.Add(new TextBlock { Text = "RalnoLix v1.2.0 · Nativo Windows (sem navegador)", FontSize = 11, Foreground = DesignSystem.Tenue, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) });
            card.Child = sp;
            Content = card;
            // After loading, focus goes to the first field still to fill, which is the password
            // when an e-mail was remembered.
            Loaded += (s, e) => { if (string.IsNullOrWhiteSpace(_txtEmail.Text)) _txtEmail.Focus(); else _txtSenha.Focus(); };
        }

        /// <summary>
        /// Checks both fields, disables the button and runs the two requests on a pool thread so
        /// the window keeps drawing. A reply whose "ok" is not true throws with the server's "erro"
        /// or a default text. Every exception ends in the catch, which re-enables the button and
        /// shows the message.
        /// </summary>
        private void Entrar()
        {
            string email = _txtEmail.Text.Trim();
            string senha = _txtSenha.Password;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(senha)) { MostrarErro("Informe o e-mail e a senha do operador."); return; }
            _btnEntrar.IsEnabled = false; _btnEntrar.Content = "Entrando...";
            _boxErro.Visibility = Visibility.Collapsed;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The anonymous object is serialized as an object with "email" and "senha". No
                    // token exists yet, so no Authorization header is sent.
                    var resp = ApiEvledor.Requisitar("POST", "/api/pdv/app/login", new { email, senha }, null);
                    if (!ApiEvledor.Bool(resp, "ok")) throw new Exception(ApiEvledor.Str(resp, "erro", "E-mail ou senha incorretos."));
                    string token = ApiEvledor.Str(resp, "accessToken");
                    var empresas = ApiEvledor.Lista(resp, "empresas");
                    // Only the first listed company is used. With none, the id stays 0 and Enviar
                    // then sends no company header.
                    int empresaId = empresas.Count > 0 ? ApiEvledor.Int(empresas[0], "id") : 0;
                    var cat = ApiEvledor.Requisitar("GET", "/api/pdv/app/catalogo?empresa_id=" + empresaId, null, token, empresaId);
                    if (!ApiEvledor.Bool(cat, "ok")) throw new Exception(ApiEvledor.Str(cat, "erro", "Falha ao carregar empresa."));
                    var emp = ApiEvledor.Mapa(cat, "empresa");
                    // The fields come from both replies: the token and organisation from the
                    // login, the rest from the catalog and its "empresa" map, with defaults for
                    // missing keys. A missing "operador" falls back to the part of the e-mail
                    // before '@', so a local part "caixa1" gives "caixa1".
                    var sessao = new SessaoPdv {
                        AccessToken = token, Operador = ApiEvledor.Str(cat, "operador", email.Split('@')[0]), Email = email,
                        Organizacao = ApiEvledor.Str(resp, "organizacao"), EmpresaId = ApiEvledor.Int(emp, "id", empresaId), EmpresaNome = ApiEvledor.Str(emp, "nome"),
                        EmpresaCnpj = ApiEvledor.Str(emp, "cnpj"), EmpresaCidade = ApiEvledor.Str(emp, "cidade", "BRASIL"), EmpresaUf = ApiEvledor.Str(emp, "uf"),
                        Ambiente = ApiEvledor.Str(emp, "ambiente", "homologacao"), PermiteNegativo = ApiEvledor.Bool(emp, "permiteNegativo"),
                        TemCertificado = ApiEvledor.Bool(cat, "temCertificado"), PodeFaturar = ApiEvledor.Bool(cat, "podeFaturar"), PodeEmitir = ApiEvledor.Bool(cat, "podeEmitir"),
                    };
                    // The e-mail is stored only after both requests succeed.
                    _cfg.UltimoEmail = email;
                    Armazenamento.SalvarConfig(_cfg);
                    // The controls and DialogResult belong to the UI thread, so the pool thread
                    // hands this work back through Dispatcher.Invoke. Setting DialogResult to true
                    // makes ShowDialog return true.
                    Dispatcher.Invoke(() => { Sessao = sessao; DialogResult = true; Close(); });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => { _btnEntrar.IsEnabled = true; _btnEntrar.Content = "Entrar no caixa"; MostrarErro(ex.Message); });
                }
            });
        }

        /// <summary>
        /// Reuses the single error box. Entrar collapses it again at the start of the next attempt.
        /// </summary>
        private void MostrarErro(string msg) { _txtErro.Text = msg; _boxErro.Visibility = Visibility.Visible; }
    }

    // ================= INICIO =================

    internal static class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment on the thread that shows them.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // The application only ends when told to, so closing the login or the sale window
            // in between does not shut it down; "Sair" brings the login back.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Merged before any window is created, so the keyed style lookups in the windows find
            // their entries.
            app.Resources.MergedDictionaries.Add(DesignSystem.CriarEstilos());
            while (true)
            {
                var login = new JanelaLogin();
                // Closing or cancelling the login ends the loop and the program.
                if (login.ShowDialog() != true) break;
                var pdv = new JanelaPdv(login.Sessao);
                pdv.ShowDialog();
                // Leaves unless the sale window set TrocarOperador. Otherwise a fresh login
                // window, which reads the config again, starts the next round.
                if (!pdv.TrocarOperador) break;
            }
            app.Shutdown();
        }
    }

    // ================= SESSAO, CONFIGURACAO E TURNO =================

    internal class SessaoPdv
    {
        public string AccessToken { get; set; }
        public string Operador { get; set; }
        public string Email { get; set; }
        public string Organizacao { get; set; }
        public int EmpresaId { get; set; }
        public string EmpresaNome { get; set; }
        public string EmpresaCnpj { get; set; }
        public string EmpresaCidade { get; set; }
        public string EmpresaUf { get; set; }
        public string Ambiente { get; set; }
        public bool PermiteNegativo { get; set; }
        public bool TemCertificado { get; set; }
        public bool PodeFaturar { get; set; }
        public bool PodeEmitir { get; set; }
    }

    /// <summary>
    /// Machine settings as stored in config.json. The initializers supply the values used when the
    /// file is missing or unreadable, and for any property the file lacks.
    /// </summary>
    internal class ConfigLocal
    {
        public string UltimoEmail { get; set; } = "";
        public string Impressora { get; set; } = "";
        public string PortaBalanca { get; set; } = "";
        public int BaudBalanca { get; set; } = 9600;
        public string ModoBalancaEan { get; set; } = "desligada";
        public string Maquininha { get; set; } = "Stone";
        public string ChavePix { get; set; } = "";
        public bool ImprimirAutomatico { get; set; }
        public bool AbrirGavetaDinheiro { get; set; }
        public bool EmitirAutomatico { get; set; }
        public bool SomBip { get; set; }
    }

    /// <summary>
    /// One cash shift per company, kept in turno_&lt;empresaId&gt;.json. For example, a float of
    /// 100, sales of 250, top-ups of 50 and withdrawals of 30 give a SaldoAtual of 370.
    /// </summary>
    internal class TurnoLocal
    {
        public int CaixaId { get; set; }
        public bool Aberto { get; set; }
        public string AbertoEm { get; set; } = "";
        public decimal FundoInicial { get; set; }
        public decimal TotalVendas { get; set; }
        public int QuantidadeVendas { get; set; }
        public decimal TotalSuprimentos { get; set; }
        public decimal TotalSangrias { get; set; }
        // Derived, so it is left out of the stored file.
        [ScriptIgnore]
        public decimal SaldoAtual { get { return FundoInicial + TotalVendas + TotalSuprimentos - TotalSangrias; } }
    }

    internal class ProdutoItem
    {
        public int Id { get; set; }
        public string Sku { get; set; }
        public string Nome { get; set; }
        public string Ean { get; set; }
        public string Ncm { get; set; }
        public string Unidade { get; set; }
        public bool MovimentaEstoque { get; set; }
        public decimal Preco { get; set; }
        public decimal Estoque { get; set; }
    }

    internal class FormaItem
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public string Tipo { get; set; }
        public string CodigoFiscal { get; set; }
    }

    internal class ItemCarrinho
    {
        public ProdutoItem Produto { get; set; }
        public decimal Quantidade { get; set; }
        public decimal ValorUnitario { get; set; }
        /// <summary>
        /// Rounded on every read with Math.Round's default banker's rounding. So 0.5 × 0.25 = 0.125
        /// gives 0.12, and 0.125 × 10.50 = 1.3125 gives 1.31.
        /// </summary>
        public decimal Subtotal { get { return Math.Round(Quantidade * ValorUnitario, 2); } }
    }

    /// <summary>
    /// JSON files in %LOCALAPPDATA%\RalnoLix: the config of this machine and one shift file per
    /// company. A missing or unreadable file reads as a new object.
    /// </summary>
    internal static class Armazenamento
    {
        /// <summary>
        /// Recomputed on each access.
        /// </summary>
        private static string Pasta { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoLix"); } }

        public static ConfigLocal LerConfig() { return Ler<ConfigLocal>("config.json"); }
        public static void SalvarConfig(ConfigLocal cfg) { Salvar("config.json", cfg); }
        /// <summary>
        /// The company id is part of the file name, so company 7 uses turno_7.json.
        /// </summary>
        public static TurnoLocal LerTurno(int empresaId) { return Ler<TurnoLocal>("turno_" + empresaId + ".json"); }
        public static void SalvarTurno(int empresaId, TurnoLocal turno) { Salvar("turno_" + empresaId + ".json", turno); }

        /// <summary>
        /// Any failure gives a new object: a missing folder or file, bad JSON or a type mismatch. A
        /// JSON null does the same.
        /// </summary>
        private static T Ler<T>(string arquivo) where T : class, new()
        {
            try { return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(Path.Combine(Pasta, arquivo), Encoding.UTF8)) ?? new T(); }
            catch { return new T(); }
        }

        /// <summary>
        /// Creates the folder on the first save and rewrites the whole file each time. Write errors
        /// are not caught and reach the caller.
        /// </summary>
        private static void Salvar(string arquivo, object dados)
        {
            Directory.CreateDirectory(Pasta);
            File.WriteAllText(Path.Combine(Pasta, arquivo), new JavaScriptSerializer().Serialize(dados), Encoding.UTF8);
        }
    }

    // ================= API EVLEDOR ERP =================

    internal static class ApiEvledor
    {
        /// <summary>
        /// Read on every use, so a change to EVLEDOR_URL within this process takes effect on the
        /// next request. A blank or unset value falls back to the local default. Trailing slashes
        /// are trimmed so that paths starting with '/' join with a single slash.
        /// </summary>
        private static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("EVLEDOR_URL");
                return (string.IsNullOrWhiteSpace(url) ? "http://localhost:5080" : url.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// Sends the body as JSON and returns the reply's JSON object, also for an error status,
        /// whose "erro" the windows show. Only a reply that can't be had or isn't a JSON object
        /// throws.
        /// </summary>
        public static Dictionary<string, object> Requisitar(string metodo, string caminho, object corpo, string token, int empresaId = 0)
        {
            // The limit is raised because the serializer's default maximum JSON length would
            // reject long replies.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string texto;
            try
            {
                // A null body sends no content. Otherwise the object is serialized here and Enviar
                // writes it.
                using (var resp = Enviar(metodo, caminho, corpo == null ? null : js.Serialize(corpo), token, empresaId))
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    texto = sr.ReadToEnd();
            }
            catch (Exception ex) { throw new Exception("Não foi possível falar com o Evledor ERP (" + BaseUrl + "): " + ex.Message); }
            // Rejects a reply that is valid JSON but an array or a scalar, in the same way as
            // malformed text.
            Dictionary<string, object> mapa = LerObjeto(js, texto);
            if (mapa == null) throw new Exception("Resposta inválida do Evledor ERP.");
            return mapa;
        }

        // The reply's JSON object, or null when the text isn't one.
        private static Dictionary<string, object> LerObjeto(JavaScriptSerializer js, string texto)
        {
            // DeserializeObject gives a Dictionary only for a JSON object. An array, a scalar or
            // malformed text ends up as null.
            try { return js.DeserializeObject(texto) as Dictionary<string, object>; }
            catch { return null; }
        }

        /// <summary>
        /// Downloads the DANFE PDF of a document to the temp folder and returns its path. The body
        /// is read in full before the status check, so an error reply's JSON can supply its "erro".
        /// A non-JSON error body gives the default text, because Str accepts a null map.
        /// </summary>
        public static string BaixarDanfe(int documentoId, string token, int empresaId)
        {
            using (var resp = Enviar("GET", "/api/pdv/app/danfe?documento_id=" + documentoId, null, token, empresaId))
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    var erro = LerObjeto(new JavaScriptSerializer(), Encoding.UTF8.GetString(ms.ToArray()));
                    throw new Exception(Str(erro, "erro", "DANFE indisponível."));
                }
                // Named by document id, so a second download of the same document overwrites the
                // earlier file.
                string caminho = Path.Combine(Path.GetTempPath(), "DANFE_" + documentoId + ".pdf");
                File.WriteAllBytes(caminho, ms.ToArray());
                return caminho;
            }
        }

        // An error status still gives its response, so the caller can read the server's message.
        private static HttpWebResponse Enviar(string metodo, string caminho, string json, string token, int empresaId)
        {
            // Builds the request with a 30-second timeout and optional auth and company headers.
            // An empty token or a company id of 0 adds no header.
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + caminho);
            req.Method = metodo;
            req.Accept = "application/json";
            req.Timeout = 30000;
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
            if (empresaId > 0) req.Headers["X-Empresa-Id"] = empresaId.ToString(CultureInfo.InvariantCulture);
            // The body is written before GetResponse sends the request. A GET passes null and
            // writes nothing.
            if (json != null)
            {
                byte[] dados = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json; charset=utf-8";
                using (var s = req.GetRequestStream()) s.Write(dados, 0, dados.Length);
            }
            // Errors that carry no response, such as a timeout or a refused connection, still
            // throw, and Requisitar wraps them with the base URL.
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        /// <summary>
        /// All four readers return the default for a null map, a missing key or a JSON null.
        /// Otherwise they convert with the invariant culture and throw when the value can't be
        /// converted, for example "abc" read as Int.
        /// </summary>
        public static bool Bool(Dictionary<string, object> m, string chave, bool padrao = false) { return Ler(m, chave, padrao, v => Convert.ToBoolean(v, CultureInfo.InvariantCulture)); }
        public static string Str(Dictionary<string, object> m, string chave, string padrao = "") { return Ler(m, chave, padrao, v => Convert.ToString(v, CultureInfo.InvariantCulture)); }
        public static int Int(Dictionary<string, object> m, string chave, int padrao = 0) { return Ler(m, chave, padrao, v => Convert.ToInt32(v, CultureInfo.InvariantCulture)); }
        public static decimal Dec(Dictionary<string, object> m, string chave, decimal padrao = 0) { return Ler(m, chave, padrao, v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)); }

        /// <summary>
        /// Keeps only the entries that are JSON objects. A missing key or a non-list value gives an
        /// empty list. A string value does too, since its chars are not maps.
        /// </summary>
        public static List<Dictionary<string, object>> Lista(Dictionary<string, object> m, string chave)
        {
            object v = null;
            var lista = m != null && m.TryGetValue(chave, out v) ? v as System.Collections.IEnumerable : null;
            return lista == null ? new List<Dictionary<string, object>>() : lista.OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Returns null when the map or the key is missing, or when the value is not an object.
        /// Callers pass that null on to the readers, which then return their defaults.
        /// </summary>
        public static Dictionary<string, object> Mapa(Dictionary<string, object> m, string chave)
        {
            object v = null;
            return m != null && m.TryGetValue(chave, out v) ? v as Dictionary<string, object> : null;
        }

        private static T Ler<T>(Dictionary<string, object> m, string chave, T padrao, Func<object, T> converter)
        {
            object v;
            if (m == null || !m.TryGetValue(chave, out v) || v == null) return padrao;
            return converter(v);
        }
    }

    // ================= DESIGN SYSTEM =================

    internal static class DesignSystem
    {
        /// <summary>
        /// Cor freezes each brush, so it is read-only and can be shared by every window and thread.
        /// </summary>
        public static readonly SolidColorBrush Papel = Cor("#F6F3EF");
        public static readonly SolidColorBrush Superficie = Cor("#FFFFFF");
        public static readonly SolidColorBrush Rebaixado = Cor("#EFE9E2");
        public static readonly SolidColorBrush Hover = Cor("#F2ECE5");
        public static readonly SolidColorBrush Linha = Cor("#E5DDD4");
        public static readonly SolidColorBrush LinhaForte = Cor("#8C7E71");
        public static readonly SolidColorBrush Tinta = Cor("#1E1813");
        public static readonly SolidColorBrush Suave = Cor("#62574D");
        public static readonly SolidColorBrush Tenue = Cor("#9B8F84");
        public static readonly SolidColorBrush Marca = Cor("#A8441F");
        public static readonly SolidColorBrush Ok = Cor("#2F7A4A");
        public static readonly SolidColorBrush OkSuave = Cor("#E5F2E9");
        public static readonly SolidColorBrush Alerta = Cor("#9A6412");
        public static readonly SolidColorBrush AlertaSuave = Cor("#FBF0DA");
        public static readonly SolidColorBrush Erro = Cor("#B3261E");
        public static readonly SolidColorBrush ErroSuave = Cor("#FBE8E6");

        public static readonly FontFamily FonteMono = new FontFamily("Consolas");
        public static readonly FontFamily FonteSans = new FontFamily("Segoe UI");
        /// <summary>
        /// One pt-BR culture, shared by the formatters, giving comma decimals and dot grouping.
        /// </summary>
        public static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        /// <summary>
        /// Two decimals with grouping: 1234.5 gives "R$ 1.234,50".
        /// </summary>
        public static string Moeda(decimal valor) { return "R$ " + valor.ToString("N2", PtBr); }
        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 1.500 gives "1,5" and 2 gives "2".
        /// </summary>
        public static string Numero(decimal valor) { return valor.ToString("0.###", PtBr); }

        /// <summary>
        /// A new effect on each call. Direction 270 with depth 2 puts a faint shadow just below the
        /// card, in the same dark tone as Tinta.
        /// </summary>
        public static DropShadowEffect SombraCard()
        {
            return new DropShadowEffect { Color = Color.FromRgb(0x1E, 0x18, 0x13), BlurRadius = 18, ShadowDepth = 2, Direction = 270, Opacity = 0.08 };
        }

        /// <summary>
        /// A new element on each call, since a WPF element can have only one parent. The -1 top
        /// margin nudges the text up within the square.
        /// </summary>
        public static Border CriarLogoPequena()
        {
            return new Border
            {
                Width = 28, Height = 28, Background = Marca, CornerRadius = new CornerRadius(7),
                Child = new TextBlock { Text = "{a}", Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) }
            };
        }

        /// <summary>
        /// A rounded label with the given background and text brushes, centred vertically in its
        /// row.
        /// </summary>
        public static Border CriarPill(string texto, Brush fundo, Brush cor)
        {
            return new Border
            {
                Background = fundo, CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = texto, Foreground = cor, FontSize = 11.5, FontWeight = FontWeights.SemiBold }
            };
        }

        /// <summary>
        /// Parses "#RRGGBB" through BrushConverter and freezes the result.
        /// </summary>
        private static SolidColorBrush Cor(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The styles that the windows look up in Application.Current.Resources.
        /// </summary>
        public static ResourceDictionary CriarEstilos()
        {
            // Parsed from XAML at run time. Campo is a base keyed on Control, so TextBox and
            // PasswordBox can share it. Each BasedOn uses StaticResource, so a base style must
            // stay above the styles built on it. The button templates replace the default look, so
            // hover and disabled colours come only from their triggers; BtnPrimario's disabled
            // state is what the login button shows while a request runs. The hex values repeat the
            // DesignSystem brushes, e.g. #A8441F is Marca.
            return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style x:Key='Campo' TargetType='Control'>
    <Setter Property='Height' Value='40'/>
    <Setter Property='FontSize' Value='13.5'/>
    <Setter Property='Padding' Value='10,0'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
    <Setter Property='Background' Value='#FFFFFF'/>
    <Setter Property='Foreground' Value='#1E1813'/>
    <Setter Property='BorderBrush' Value='#8C7E71'/>
  </Style>
  <Style x:Key='CampoTexto' TargetType='TextBox' BasedOn='{StaticResource Campo}'/>
  <Style x:Key='CampoSenha' TargetType='PasswordBox' BasedOn='{StaticResource Campo}'/>
  <Style x:Key='ComboEvledor' TargetType='ComboBox'>
    <Setter Property='Height' Value='38'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='Padding' Value='10,0'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
    <Setter Property='Foreground' Value='#1E1813'/>
    <Setter Property='BorderBrush' Value='#8C7E71'/>
  </Style>
  <Style x:Key='CheckEvledor' TargetType='CheckBox'>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='Foreground' Value='#1E1813'/>
    <Setter Property='Margin' Value='0,4,0,4'/>
    <Setter Property='Cursor' Value='Hand'/>
  </Style>
  <Style x:Key='BtnPrimario' TargetType='Button'>
    <Setter Property='Background' Value='#A8441F'/>
    <Setter Property='Foreground' Value='#FFF8F3'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='13.5'/>
    <Setter Property='FontWeight' Value='SemiBold'/>
    <Setter Property='Height' Value='42'/>
    <Setter Property='Padding' Value='20,0'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='7' Padding='{TemplateBinding Padding}'>
            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' TextElement.Foreground='{TemplateBinding Foreground}'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#8F3817'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Background' Value='#EFE9E2'/><Setter Property='Foreground' Value='#9B8F84'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style x:Key='BtnSecundario' TargetType='Button'>
    <Setter Property='Background' Value='#FFFFFF'/>
    <Setter Property='Foreground' Value='#1E1813'/>
    <Setter Property='BorderBrush' Value='#E5DDD4'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='Height' Value='40'/>
    <Setter Property='Padding' Value='14,0'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='7' Padding='{TemplateBinding Padding}'>
            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' TextElement.Foreground='{TemplateBinding Foreground}'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='#8C7E71'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.5'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style x:Key='BtnForma' TargetType='Button' BasedOn='{StaticResource BtnSecundario}'>
    <Setter Property='Height' Value='36'/>
    <Setter Property='FontWeight' Value='Medium'/>
  </Style>
  <Style x:Key='BtnFormaAtiva' TargetType='Button' BasedOn='{StaticResource BtnForma}'>
    <Setter Property='Background' Value='#A8441F'/>
    <Setter Property='Foreground' Value='#FFFFFF'/>
    <Setter Property='BorderBrush' Value='#A8441F'/>
    <Setter Property='FontWeight' Value='SemiBold'/>
  </Style>
</ResourceDictionary>");
        }
    }
}
