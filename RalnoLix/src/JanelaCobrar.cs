/*
 * Builds the checkout dialog for a cart. The operator picks a payment method, the invoice model,
 * an optional CPF/CNPJ and the print and SEFAZ options, and the sale is posted to the server. The
 * constructor builds every control in code, and AtualizarPainelForma shows the cash, PIX or card
 * panel that fits the chosen method. Confirmar copies the control values on the UI thread and
 * sends the sale from a thread-pool thread. That thread then prints the receipt or opens the
 * drawer, and hops back through Dispatcher.Invoke to set Concluida, ValorFinal and ResumoFinal and
 * close the window. The disabled confirm button also serves as the "sending" flag that the Closing
 * handler checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace RalnoLix
{
    /// <summary>
    /// Callers read Concluida, ValorFinal and ResumoFinal after the window closes; all three keep
    /// their defaults unless the server reply carried ok set to true.
    /// </summary>
    internal class JanelaCobrar : Window
    {
        private readonly SessaoPdv _sessao;
        private readonly ConfigLocal _cfg;
        /// <summary>
        /// Combo items are added in this list's order, so a combo index is also an index into this
        /// list; AtualizarPainelForma and Confirmar both rely on that match.
        /// </summary>
        private readonly List<FormaItem> _formas;
        private readonly List<ItemCarrinho> _itens;
        /// <summary>
        /// _total is the amount shown, put into the PIX code, printed and reported as ValorFinal;
        /// _desconto is only forwarded in the request and is not subtracted here.
        /// </summary>
        private readonly decimal _total, _desconto;
        /// <summary>
        /// A value of zero or less is sent as a null caixaId.
        /// </summary>
        private readonly int _caixaId;

        private readonly ComboBox _cbForma;
        private readonly Border _painelDinheiro, _painelPix, _painelCartao;
        private readonly TextBox _txtRecebido;
        private readonly TextBlock _txtTroco;
        private readonly ComboBox _cbBandeira, _cbParcelas;
        private readonly TextBox _txtNsu;
        private readonly ComboBox _cbModelo;
        private readonly TextBox _txtCpf;
        private readonly CheckBox _chkSefaz, _chkImprimir;
        private readonly Button _btnConfirmar;

        public bool Concluida { get; private set; }
        public decimal ValorFinal { get; private set; }
        public string ResumoFinal { get; private set; }

        public JanelaCobrar(SessaoPdv sessao, ConfigLocal cfg, List<FormaItem> formas, int formaId, List<ItemCarrinho> itens, decimal total, decimal desconto, string cpf, int caixaId)
        {
            _sessao = sessao; _cfg = cfg; _formas = formas; _itens = itens; _total = total; _desconto = desconto; _caixaId = caixaId;
            Title = "Finalizar venda";
            Width = 500; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = DesignSystem.Superficie;

            var pilha = new StackPanel { Margin = new Thickness(24) };
            var gridTop = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            gridTop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridTop.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridTop.Children.Add(new TextBlock { Text = "Finalizar venda", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, VerticalAlignment = VerticalAlignment.Center });
            var totalTxt = new TextBlock { Text = DesignSystem.Moeda(total), FontFamily = DesignSystem.FonteMono, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = DesignSystem.Marca };
            Grid.SetColumn(totalTxt, 1); gridTop.Children.Add(totalTxt);
            pilha.Children.Add(gridTop);

            pilha.Children.Add(new TextBlock { Text = "Forma de pagamento", FontSize = 12, FontWeight = FontWeights.Medium, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 0, 0, 5) });
            _cbForma = new ComboBox { Style = (Style)Application.Current.Resources["ComboEvledor"], Margin = new Thickness(0, 0, 0, 14) };
            foreach (var f in formas) _cbForma.Items.Add(f.Nome);
            // If formaId is not in the list, the first method is selected; an empty list leaves
            // the index at -1, which AtualizarPainelForma skips and Confirmar rejects.
            int selIdx = formas.FindIndex(f => f.Id == formaId);
            _cbForma.SelectedIndex = selIdx >= 0 ? selIdx : (formas.Count > 0 ? 0 : -1);
            // The handler is attached after SelectedIndex is set, so it cannot run while the panel
            // fields are still null; the constructor calls AtualizarPainelForma itself once the
            // panels exist.
            _cbForma.SelectionChanged += (s, e) => AtualizarPainelForma();
            pilha.Children.Add(_cbForma);

            // Painel Dinheiro
            var dinPanel = new StackPanel();
            dinPanel.Children.Add(new TextBlock { Text = "Valor recebido em dinheiro (R$)", FontSize = 12, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 0, 0, 5) });
            _txtRecebido = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, Margin = new Thickness(0, 0, 0, 8) };
            _txtTroco = new TextBlock { Text = "Troco: R$ 0,00", FontFamily = DesignSystem.FonteMono, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = DesignSystem.Ok, Margin = new Thickness(0, 6, 0, 0) };
            // The change computed here is only for display; the change that is printed and
            // reported comes from the server's troco field.
            _txtRecebido.TextChanged += (s, e) =>
            {
                // Commas become dots so "50,00" parses as 50.00 under the invariant culture; text
                // that cannot be parsed gives 0, and the change then shows R$ 0,00.
                decimal.TryParse(_txtRecebido.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal rec);
                // Example: total 37.90 and 50 received gives 12.10; any amount at or below the
                // total gives 0.
                decimal troco = rec > _total ? Math.Round(rec - _total, 2) : 0;
                _txtTroco.Text = "Troco: " + DesignSystem.Moeda(troco);
            };
            dinPanel.Children.Add(_txtRecebido);
            var dinBotoes = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The first preset is the sale total itself; any preset equal to the total, such as 50
            // on a 50.00 sale, is labelled "Exato".
            foreach (var n in new[] { total, 20m, 50m, 100m, 200m })
            {
                decimal vLocal = n;
                var b = new Button { Content = n == total ? "Exato" : DesignSystem.Moeda(n), Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 28, Margin = new Thickness(0, 0, 6, 4) };
                // Writes the value in pt-BR form, for example "20,00", which the TextChanged
                // handler turns back into 20.00 through the comma replacement.
                b.Click += (s, e) => _txtRecebido.Text = vLocal.ToString("0.00", DesignSystem.PtBr);
                dinBotoes.Children.Add(b);
            }
            dinPanel.Children.Add(dinBotoes);
            dinPanel.Children.Add(_txtTroco);
            _painelDinheiro = new Border { Background = DesignSystem.Papel, BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 14), Child = dinPanel };
            pilha.Children.Add(_painelDinheiro);

            // Painel PIX
            var pixPanel = new StackPanel();
            // With no key configured, the panel shows guidance text instead of the key, and the
            // copy button later reports the missing key.
            pixPanel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(_cfg.ChavePix) ? "Nenhuma chave PIX configurada (adicione em F10 Equipamentos para gerar Copia e Cola)." : "Chave PIX da loja: " + _cfg.ChavePix, FontSize = 12.5, Foreground = DesignSystem.Tinta, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            var btnCopiarPix = new Button { Content = "Copiar PIX Copia e Cola (" + DesignSystem.Moeda(total) + ")", Style = (Style)Application.Current.Resources["BtnSecundario"] };
            btnCopiarPix.Click += (s, e) =>
            {
                // The code is built from the store key, company name, city and the full _total; an
                // empty result is handled as a missing key.
                string codigo = HardwareWindows.GerarCodigoPix(_cfg.ChavePix, _sessao.EmpresaNome, _sessao.EmpresaCidade, _total);
                if (string.IsNullOrEmpty(codigo)) { MessageBox.Show(this, "Configure a chave PIX em Equipamentos (F10).", "PIX"); return; }
                Clipboard.SetText(codigo);
                // The label keeps this confirmation text for the rest of the dialog's life.
                btnCopiarPix.Content = "✓ Código PIX copiado!";
            };
            pixPanel.Children.Add(btnCopiarPix);
            _painelPix = new Border { Background = DesignSystem.Papel, BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 14), Child = pixPanel };
            pilha.Children.Add(_painelPix);

            // Painel Cartao
            var cartPanel = new StackPanel();
            cartPanel.Children.Add(new TextBlock { Text = "Maquininha · " + _cfg.Maquininha, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, Margin = new Thickness(0, 0, 0, 8) });
            var uGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            _cbBandeira = new ComboBox { Style = (Style)Application.Current.Resources["ComboEvledor"], Margin = new Thickness(0, 0, 8, 0) };
            foreach (var b in new[] { "Visa", "Mastercard", "Elo", "Amex", "Hipercard", "Outra" }) _cbBandeira.Items.Add(b);
            _cbBandeira.SelectedIndex = 0;

            _cbParcelas = new ComboBox { Style = (Style)Application.Current.Resources["ComboEvledor"], Margin = new Thickness(0, 0, 8, 0) };
            // Item i-1 reads "ix", so Confirmar recovers the instalment count as SelectedIndex +
            // 1.
            for (int i = 1; i <= 12; i++) _cbParcelas.Items.Add(i + "x");
            _cbParcelas.SelectedIndex = 0;

            _txtNsu = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, Height = 38, ToolTip = "NSU / Autorização (opcional)" };

            uGrid.Children.Add(_cbBandeira);
            uGrid.Children.Add(_cbParcelas);
            uGrid.Children.Add(_txtNsu);
            cartPanel.Children.Add(uGrid);
            cartPanel.Children.Add(new TextBlock { Text = "Bandeira · Parcelas · NSU do comprovante (opcional)", FontSize = 11, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 5, 0, 0) });
            
            _painelCartao = new Border { Background = DesignSystem.Papel, BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 14), Child = cartPanel };
            pilha.Children.Add(_painelCartao);

            // Modelo, CPF, checkboxes, footer
            var gridModelo = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            gridModelo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridModelo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            gridModelo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var modeloPanel = new StackPanel();
            modeloPanel.Children.Add(new TextBlock { Text = "Nota fiscal", FontSize = 12, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 0, 0, 4) });
            _cbModelo = new ComboBox { Style = (Style)Application.Current.Resources["ComboEvledor"] };
            // Index 0 is model 65 and index 1 is model 55; Confirmar maps these two indexes in
            // this order.
            _cbModelo.Items.Add("NFC-e (65 · Cupom)"); _cbModelo.Items.Add("NF-e (55 · Completa)");
            _cbModelo.SelectedIndex = 0;
            modeloPanel.Children.Add(_cbModelo);
            Grid.SetColumn(modeloPanel, 0); gridModelo.Children.Add(modeloPanel);

            var cpfPanel = new StackPanel();
            cpfPanel.Children.Add(new TextBlock { Text = "CPF/CNPJ na nota (opcional)", FontSize = 12, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 0, 0, 4) });
            // Prefilled with the cpf argument, so a document entered earlier carries over and can
            // still be edited.
            _txtCpf = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, Height = 38, Text = cpf };
            cpfPanel.Children.Add(_txtCpf);
            Grid.SetColumn(cpfPanel, 2); gridModelo.Children.Add(cpfPanel);
            pilha.Children.Add(gridModelo);

            // Matches printer names containing PDF, XPS, OneNote or Fax in any case, such as
            // "Microsoft Print to PDF"; such printers do not get automatic printing ticked.
            bool impressoraVirtual = !string.IsNullOrEmpty(_cfg.Impressora) && Regex.IsMatch(_cfg.Impressora, "PDF|XPS|OneNote|Fax", RegexOptions.IgnoreCase);

            // Ticked by default only when the session has a certificate and may emit, and the
            // local config asks for automatic emission; the operator can still change it.
            _chkSefaz = new CheckBox { Style = (Style)Application.Current.Resources["CheckEvledor"], Content = "Transmitir nota automaticamente para a SEFAZ", IsChecked = _sessao.TemCertificado && _cfg.EmitirAutomatico && _sessao.PodeEmitir };
            // Ticked only when automatic printing is configured, a printer is named and it is not
            // a virtual printer.
            _chkImprimir = new CheckBox { Style = (Style)Application.Current.Resources["CheckEvledor"], Content = "Imprimir cupom térmico (" + (string.IsNullOrEmpty(_cfg.Impressora) ? "não configurada" : _cfg.Impressora) + ")", IsChecked = _cfg.ImprimirAutomatico && !string.IsNullOrEmpty(_cfg.Impressora) && !impressoraVirtual, Margin = new Thickness(0, 4, 0, 16) };
            pilha.Children.Add(_chkSefaz);
            pilha.Children.Add(_chkImprimir);

            var footer = new Grid();
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // IsCancel lets ESC close the window, subject to the Closing guard below.
            var cancel = new Button { Content = "Voltar (ESC)", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 42, IsCancel = true };
            Grid.SetColumn(cancel, 0); footer.Children.Add(cancel);

            // IsDefault makes Enter run Confirmar, so the same guard against a second submission
            // applies to the keyboard.
            _btnConfirmar = new Button { Content = "Confirmar venda (" + DesignSystem.Moeda(total) + ")", Style = (Style)Application.Current.Resources["BtnPrimario"], Height = 42, IsDefault = true };
            _btnConfirmar.Click += (s, e) => Confirmar();
            // While the sale is being sent, ESC and the title bar cannot close the dialog, so the
            // reply always finds it open.
            Closing += (s, e) => e.Cancel = !_btnConfirmar.IsEnabled && !Concluida;
            Grid.SetColumn(_btnConfirmar, 2); footer.Children.Add(_btnConfirmar);

            pilha.Children.Add(footer);
            Content = pilha;
            // Shows the right panel for the initial selection now that all three panels exist.
            AtualizarPainelForma();
        }

        /// <summary>
        /// The cash, PIX and card tests are independent, so one method can show several panels or
        /// none.
        /// </summary>
        private void AtualizarPainelForma()
        {
            if (_cbForma.SelectedIndex < 0 || _cbForma.SelectedIndex >= _formas.Count) return;
            var f = _formas[_cbForma.SelectedIndex];
            // Example: Tipo "Cartão" with Nome "Crédito" gives "cartão crédito", which contains
            // "cart" and shows the card panel.
            var tipo = (f.Tipo + " " + f.Nome).ToLowerInvariant();
            bool ehDinheiro = EhDinheiro(f);
            bool ehPix = f.CodigoFiscal == "17" || tipo.Contains("pix");
            bool ehCartao = f.CodigoFiscal == "03" || f.CodigoFiscal == "04" || tipo.Contains("cart");

            _painelDinheiro.Visibility = ehDinheiro ? Visibility.Visible : Visibility.Collapsed;
            _painelPix.Visibility = ehPix ? Visibility.Visible : Visibility.Collapsed;
            _painelCartao.Visibility = ehCartao ? Visibility.Visible : Visibility.Collapsed;
        }

        // Cash is told by its fiscal code or by "dinheiro" in the method's type or name; the
        // panel and the cash drawer both go by this.
        private static bool EhDinheiro(FormaItem f)
        {
            return f.CodigoFiscal == "01" || (f.Tipo + " " + f.Nome).ToLowerInvariant().Contains("dinheiro");
        }

        /// <summary>
        /// Checks that a payment method exists, locks the button and copies the inputs, then does
        /// the network and hardware work off the UI thread.
        /// </summary>
        private void Confirmar()
        {
            // This check keeps the indexing below from failing on an empty list.
            if (_formas.Count == 0) { MessageBox.Show(this, "Nenhuma forma de pagamento cadastrada.", "Erro na venda", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // Disabling the button first turns on the Closing guard and stops a second click from
            // posting the same sale again.
            _btnConfirmar.IsEnabled = false;
            _btnConfirmar.Content = "Processando venda e SEFAZ...";

            // Math.Max stops a -1 index from throwing when the combo has a list.
            var forma = _formas[Math.Max(0, _cbForma.SelectedIndex)];
            // Every control value is read here on the UI thread because WPF controls cannot be
            // touched from the worker thread below; received text that cannot be parsed is sent as
            // 0.
            decimal.TryParse(_txtRecebido.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal rec);
            string modelo = _cbModelo.SelectedIndex == 1 ? "55" : "65";
            bool emitir = _chkSefaz.IsChecked == true;
            bool imprimir = _chkImprimir.IsChecked == true;
            string cpf = _txtCpf.Text;

            string bandeira = Convert.ToString(_cbBandeira.SelectedItem) ?? "";
            // Index 0 gives 1 instalment and index 11 gives 12.
            int parcelas = _cbParcelas.SelectedIndex + 1;
            string nsu = _txtNsu.Text.Trim();

            System.Threading.ThreadPool.QueueUserWorkItem(d =>
            {
                try
                {
                    // Each cart item is sent with a per-item discount of zero, while the sale-wide
                    // discount goes in desconto; a received amount of zero or less is sent as 0.
                    var venda = new
                    {
                        empresaId = _sessao.EmpresaId,
                        caixaId = _caixaId > 0 ? (int?)_caixaId : null,
                        terminal = Environment.MachineName,
                        ClientVersion = "1.2.0",
                        itens = _itens.Select(i => new { produtoId = i.Produto.Id, quantidade = i.Quantidade, valorUnitario = i.ValorUnitario, desconto = 0m }).ToArray(),
                        formaPagamentoId = forma.Id,
                        modelo = modelo,
                        emitirDocumento = emitir,
                        desconto = _desconto,
                        cpf = cpf ?? "",
                        valorRecebido = rec > 0 ? rec : 0,
                        maquininha = new
                        {
                            nome = _cfg.Maquininha,
                            bandeira = bandeira,
                            nsu = nsu,
                            parcelas = parcelas
                        }
                    };

                    var resp = ApiEvledor.Requisitar("POST", "/api/pdv/app/venda", venda, _sessao.AccessToken, _sessao.EmpresaId);
                    // A reply without ok set to true becomes an exception carrying the server's
                    // erro text, which the outer catch shows after re-enabling the button.
                    if (!ApiEvledor.Bool(resp, "ok", false)) throw new Exception(ApiEvledor.Str(resp, "erro", "Falha ao concluir venda."));

                    // Fields missing from the reply fall back to defaults: ids and change become
                    // 0, the invoice status becomes "rascunho", and the other strings become
                    // empty.
                    int pedidoId = ApiEvledor.Int(resp, "pedidoId", 0);
                    int docId = ApiEvledor.Int(resp, "documentoId", 0);
                    string statusNota = ApiEvledor.Str(resp, "statusNota", "rascunho");
                    string numeroNota = ApiEvledor.Str(resp, "numeroNota", "");
                    string chave = ApiEvledor.Str(resp, "chaveAcesso", "");
                    string motivo = ApiEvledor.Str(resp, "motivoSefaz", "");
                    decimal troco = ApiEvledor.Dec(resp, "troco", 0);

                    // Gaveta
                    bool ehDinheiro = EhDinheiro(forma);
                    // When printing, the drawer flag goes into ImprimirEscPos so a cash sale opens
                    // the drawer with the receipt; otherwise the else branch opens the drawer on
                    // its own.
                    if (imprimir && !string.IsNullOrWhiteSpace(_cfg.Impressora))
                    {
                        // Printer and drawer errors are swallowed, so a hardware problem after the
                        // server accepted the sale does not send it down the error path that
                        // re-enables Confirmar.
                        try
                        {
                            var linhas = new List<string>
                            {
                                "================================",
                                _sessao.EmpresaNome.ToUpperInvariant(),
                                "CNPJ: " + _sessao.EmpresaCnpj,
                                "--------------------------------",
                                "VENDA #" + pedidoId + "  " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                            };
                            // Each line reads quantity x name = subtotal, with names cut to their
                            // first 18 characters to fit the receipt width.
                            foreach (var i in _itens) linhas.Add(string.Format("{0} x {1} = {2}", DesignSystem.Numero(i.Quantidade), i.Produto.Nome.Length > 18 ? i.Produto.Nome.Substring(0, 18) : i.Produto.Nome, DesignSystem.Moeda(i.Subtotal)));
                            linhas.Add("--------------------------------");
                            linhas.Add("TOTAL: " + DesignSystem.Moeda(_total) + " (" + forma.Nome + ")");
                            if (troco > 0) linhas.Add("TROCO: " + DesignSystem.Moeda(troco));
                            // The invoice line is labelled by the model chosen in the dialog, and
                            // the server's status is shown upper-cased.
                            if (!string.IsNullOrEmpty(numeroNota)) linhas.Add((modelo == "65" ? "NFC-e N " : "NF-e N ") + numeroNota + " [" + statusNota.ToUpperInvariant() + "]");
                            if (!string.IsNullOrEmpty(chave)) linhas.Add("CHAVE: " + chave);
                            linhas.Add("================================");
                            HardwareWindows.ImprimirEscPos(_cfg.Impressora, linhas.ToArray(), ehDinheiro && _cfg.AbrirGavetaDinheiro);
                        }
                        catch { }
                    }
                    else if (ehDinheiro && _cfg.AbrirGavetaDinheiro && !string.IsNullOrWhiteSpace(_cfg.Impressora))
                    {
                        try { HardwareWindows.AbrirGaveta(_cfg.Impressora); }
                        catch { }
                    }

                    // Result properties and message boxes must run on the UI thread, hence the
                    // Dispatcher.Invoke.
                    Dispatcher.Invoke(() =>
                    {
                        // Concluida is set before Close in this same call, so the Closing guard
                        // lets the window close even though the button is still disabled.
                        Concluida = true;
                        ValorFinal = _total;
                        ResumoFinal = string.Format("Venda #{0} concluída ({1}) · Nota: {2}{3}", pedidoId, DesignSystem.Moeda(_total), statusNota, string.IsNullOrEmpty(numeroNota) ? "" : " nº " + numeroNota);

                        string m = ResumoFinal + (troco > 0 ? "\nTroco: " + DesignSystem.Moeda(troco) : "") + (!string.IsNullOrEmpty(motivo) ? "\nSEFAZ: " + motivo : "");
                        // The DANFE offer appears only with a document id and a status exactly
                        // equal to "autorizado"; any other status gets the plain summary.
                        if (docId > 0 && statusNota == "autorizado")
                        {
                            if (MessageBox.Show(this, m + "\n\nAbrir o DANFE PDF oficial agora?", "Venda concluída", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                            {
                                try
                                {
                                    // The downloaded file is opened with the shell's default
                                    // program; if this fails, an error is shown, but the dialog
                                    // still closes because the sale is already done.
                                    string path = ApiEvledor.BaixarDanfe(docId, _sessao.AccessToken, _sessao.EmpresaId);
                                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                                }
                                catch (Exception ex) { MessageBox.Show(this, "Erro ao abrir DANFE: " + ex.Message); }
                            }
                        }
                        else MessageBox.Show(this, m, "Venda concluída", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                        DialogResult = true; Close();
                    });
                }
                catch (Exception ex)
                {
                    // On failure the button and its label are restored, which also lifts the
                    // Closing guard; the inputs stay as entered, so the operator can retry or go
                    // back.
                    Dispatcher.Invoke(() =>
                    {
                        _btnConfirmar.IsEnabled = true;
                        _btnConfirmar.Content = "Confirmar venda (" + DesignSystem.Moeda(_total) + ")";
                        MessageBox.Show(this, ex.Message, "Erro na venda", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            });
        }
    }
}
