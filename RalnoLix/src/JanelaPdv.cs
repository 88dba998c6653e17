/*
 * Runs the point-of-sale main window. It builds its whole layout in code, loads the product
 * catalog and payment forms from the server on a pool thread, and turns reader input into cart
 * lines: scanned codes, "qty*code" entries, scale barcodes and product clicks. The cart, requested
 * discount, chosen payment form and customer document are window fields that every render reads,
 * and AtualizarCupom recomputes totals from them after each change. Charging, equipment setup and
 * cash-turn editing go through modal dialogs, whose results are written back to the local turn and
 * config through Armazenamento.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RalnoLix
{
    // janela principal: carrinho + leitura de codigo de barras + cobranca + NFC-e.
    internal class JanelaPdv : Window
    {
        /// <summary>
        /// Session of the logged-in operator. Its flags (PermiteNegativo, PodeFaturar,
        /// TemCertificado, Ambiente) drive the stock checks, the finalize button and the header
        /// pills, and its token and company id go with every server call.
        /// </summary>
        private readonly SessaoPdv _sessao;
        /// <summary>
        /// Local device config, read once at construction and replaced only when the equipment
        /// dialog is confirmed. The scale barcode mode, beep switch, printer and scale port all
        /// come from here.
        /// </summary>
        private ConfigLocal _cfg;
        /// <summary>
        /// Cash turn for this company, loaded from local storage. It is overwritten by the server's
        /// open reply, by the cash dialog and by each completed sale, and saved back each time.
        /// </summary>
        private TurnoLocal _turno;
        /// <summary>
        /// Replaced whole on each catalog load. Cart lines point at these same product objects, so
        /// the stock decrease after a sale shows on the product cards without a reload.
        /// </summary>
        private List<ProdutoItem> _catalogo = new List<ProdutoItem>();
        /// <summary>
        /// Payment forms from the catalog reply; only the first four get buttons.
        /// </summary>
        private List<FormaItem> _formas = new List<FormaItem>();
        /// <summary>
        /// Cart lines with the newest inserted line first. A product added again at the same unit
        /// price raises the existing line instead of adding a new one.
        /// </summary>
        private readonly List<ItemCarrinho> _carrinho = new List<ItemCarrinho>();

        /// <summary>
        /// Id of the selected payment form. 0 means none is chosen yet, which lets the first
        /// catalog load pick a default.
        /// </summary>
        private int _formaId = 0;
        /// <summary>
        /// Discount requested in reais, kept as entered; it is clamped against the subtotal only
        /// when totals are computed.
        /// </summary>
        private decimal _desconto = 0;
        /// <summary>
        /// Customer document as digits only; empty means the sale carries no document.
        /// </summary>
        private string _cpfNota = "";
        /// <summary>
        /// While true, scans and product clicks open the price-check box instead of adding to the
        /// cart.
        /// </summary>
        private bool _modoVerificador = false;

        // controles que sao atualizados depois
        private TextBox _txtLeitor;
        private TextBlock _lblPlaceholder;
        private Border _boxAviso;
        private TextBlock _txtAviso;
        private UniformGrid _gridProdutos;
        private Border _boxVazioProdutos;
        private StackPanel _listaCupom;
        private TextBlock _txtQtdItens;
        private TextBlock _txtSubtotal;
        private TextBlock _txtDesconto;
        private TextBlock _txtTotal;
        private UniformGrid _gridFormas;
        private Button _btnFinalizar;
        private Button _btnCaixa;
        private Button _btnVerificador;
        private Button _btnCpf;
        private TextBlock _hwLeitor;
        private TextBlock _hwNfce;
        private TextBlock _hwMaq;
        private TextBlock _hwImp;
        private Timer _timerPing;

        /// <summary>
        /// True only when the window was closed through the Sair button, so the caller can tell
        /// that apart from any other way of closing.
        /// </summary>
        public bool TrocarOperador { get; private set; }

        public JanelaPdv(SessaoPdv sessao)
        {
            _sessao = sessao;
            _cfg = Armazenamento.LerConfig();
            _turno = Armazenamento.LerTurno(sessao.EmpresaId);
            Title = "RalnoLix · " + sessao.EmpresaNome;
            Width = 1280;
            Height = 760;
            MinWidth = 980;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = DesignSystem.Papel;
            // MontarLayout assigns every control field, so it must run before the Loaded handler
            // or any refresh method touches them.
            Content = MontarLayout();

            PreviewKeyDown += AoTeclar;
            // Work that needs the window on screen. The catalog load and the server open run in
            // the background, and the reader field then takes focus so input goes to it straight
            // away.
            Loaded += delegate
            {
                CarregarCatalogo();
                // Reports the turn's opening float to the server each time the window loads; the
                // caixa id in the reply is what the pings and the charge dialog use.
                AtivarCaixaNoServidor(_turno.FundoInicial);
                // First tick comes 60 s after load, then every 60 s; the callback runs on a pool
                // thread, not the UI thread.
                _timerPing = new Timer(delegate { EnviarPingServidor(); }, null, 60000, 60000);
                _txtLeitor.Focus();
            };
            // Disposing the timer on close stops any further ping callbacks.
            Closed += delegate { if (_timerPing != null) { _timerPing.Dispose(); _timerPing = null; } };
        }

        /// <summary>
        /// Sends the open-cash request on a pool thread. When the reply carries a caixa map, the
        /// turn fields are copied from it on the UI thread, each keeping its current value when its
        /// key is absent. The turn is then marked open, saved, and the cash button refreshed. A
        /// failed request, or a reply without caixa, leaves the local turn unchanged and shows no
        /// message.
        /// </summary>
        private void AtivarCaixaNoServidor(decimal fundoInicial)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> resp = ApiEvledor.Requisitar("POST", "/api/pdv/app/caixa",
                        new { acao = "abrir", empresa_id = _sessao.EmpresaId, hostName = Environment.MachineName, versao = "1.2.0", fundo_inicial = fundoInicial },
                        _sessao.AccessToken, _sessao.EmpresaId);
                    Dictionary<string, object> caixa = ApiEvledor.Mapa(resp, "caixa");
                    if (caixa != null)
                    {
                        Dispatcher.Invoke(delegate {
                            _turno.CaixaId = ApiEvledor.Int(caixa, "id", _turno.CaixaId);
                            _turno.Aberto = true;
                            _turno.FundoInicial = ApiEvledor.Dec(caixa, "fundo_inicial", _turno.FundoInicial);
                            _turno.TotalVendas = ApiEvledor.Dec(caixa, "total_vendas", _turno.TotalVendas);
                            _turno.QuantidadeVendas = ApiEvledor.Int(caixa, "quantidade_vendas", _turno.QuantidadeVendas);
                            _turno.TotalSuprimentos = ApiEvledor.Dec(caixa, "total_suprimentos", _turno.TotalSuprimentos);
                            _turno.TotalSangrias = ApiEvledor.Dec(caixa, "total_sangrias", _turno.TotalSangrias);
                            // The opening time is stamped only when empty, so reopening the window
                            // on the same turn keeps the first time.
                            if (string.IsNullOrEmpty(_turno.AbertoEm)) _turno.AbertoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                            Armazenamento.SalvarTurno(_sessao.EmpresaId, _turno);
                            AtualizarBotaoCaixa();
                        });
                    }
                }
                catch { }
            });
        }

        private void EnviarPingServidor()
        {
            // No ping until the turn is open and has a server id, that is, until the open request
            // has succeeded.
            if (!_turno.Aberto || _turno.CaixaId <= 0) return;
            try
            {
                // A failure here is dropped; the next timer tick simply tries again.
                ApiEvledor.Requisitar("POST", "/api/pdv/app/caixa",
                    new { acao = "ping", empresa_id = _sessao.EmpresaId, caixa_id = _turno.CaixaId, versao = "1.2.0" },
                    _sessao.AccessToken, _sessao.EmpresaId);
            }
            catch { }
        }

        /// <summary>
        /// Builds the window tree: a top bar over a 60/40 split. The left side holds the reader
        /// row, notice box, product grid and equipment cards; the right side holds the cart list,
        /// totals, payment forms and finalize button.
        /// </summary>
        private UIElement MontarLayout()
        {
            Border frame = new Border
            {
                Margin = new Thickness(14),
                Background = DesignSystem.Superficie,
                BorderBrush = DesignSystem.Linha,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Effect = DesignSystem.SombraCard()
            };
            DockPanel arvore = new DockPanel();

            // barra superior
            Border barraSuperior = new Border
            {
                BorderBrush = DesignSystem.Linha,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 12, 18, 12)
            };
            DockPanel.SetDock(barraSuperior, Dock.Top);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel esquerda = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            esquerda.Children.Add(DesignSystem.CriarLogoPequena());
            esquerda.Children.Add(new TextBlock { Text = "PDV · Frente de caixa", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 12, 0) });
            // Any environment value other than "producao" shows the homologation pill.
            bool producao = _sessao.Ambiente == "producao";
            esquerda.Children.Add(DesignSystem.CriarPill(producao ? "● SEFAZ produção" : "● Homologação", producao ? DesignSystem.OkSuave : DesignSystem.AlertaSuave, producao ? DesignSystem.Ok : DesignSystem.Alerta));
            Grid.SetColumn(esquerda, 0);

            StackPanel direita = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            direita.Children.Add(new TextBlock { Text = "Operador: " + _sessao.Operador, FontSize = 12.5, Foreground = DesignSystem.Suave, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            _btnCaixa = new Button { Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 30, Margin = new Thickness(0, 0, 6, 0) };
            _btnCaixa.Click += delegate { AbrirCaixa(); };
            direita.Children.Add(_btnCaixa);
            _btnVerificador = new Button { Content = "F4 Preço", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 30, Margin = new Thickness(0, 0, 6, 0) };
            _btnVerificador.Click += delegate { AlternarVerificador(); };
            direita.Children.Add(_btnVerificador);
            Button btnHw = new Button { Content = "Equipamentos (F10)", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 30, Margin = new Thickness(0, 0, 6, 0) };
            btnHw.Click += delegate { AbrirHardware(); };
            direita.Children.Add(btnHw);
            Button btnAtualizar = new Button { Content = "Atualizar", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 30, Margin = new Thickness(0, 0, 6, 0) };
            btnAtualizar.Click += delegate { CarregarCatalogo(); };
            direita.Children.Add(btnAtualizar);
            Button btnSair = new Button { Content = "Sair", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 30 };
            btnSair.Click += delegate { TrocarOperador = true; Close(); };
            direita.Children.Add(btnSair);
            Grid.SetColumn(direita, 2);

            grid.Children.Add(esquerda);
            grid.Children.Add(direita);
            barraSuperior.Child = grid;
            arvore.Children.Add(barraSuperior);

            // area principal dividida
            Grid workspace = new Grid();
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60, GridUnitType.Star) });
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40, GridUnitType.Star) });

            // esquerda: leitura + catalogo
            Border paneEsquerdo = new Border { BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(20, 18, 20, 18) };
            DockPanel arvoreEsq = new DockPanel();

            Grid gridLeitura = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            gridLeitura.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridLeitura.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridLeitura.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            DockPanel.SetDock(gridLeitura, Dock.Top);

            Grid campoLeitura = new Grid { Margin = new Thickness(0, 0, 8, 0) };
            _txtLeitor = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, FontSize = 13.5, Height = 44 };
            // Enter submits the text, which is how a scan that ends in Enter gets processed
            // without a click.
            _txtLeitor.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return) { e.Handled = true; ProcessarLeitura(_txtLeitor.Text); }
            };
            // Each text change refilters the product grid and toggles the placeholder. The
            // placeholder sits over the text box and ignores hit tests, so clicks reach the box.
            _txtLeitor.TextChanged += delegate
            {
                _lblPlaceholder.Visibility = string.IsNullOrEmpty(_txtLeitor.Text) ? Visibility.Visible : Visibility.Collapsed;
                RenderizarProdutos();
            };
            _lblPlaceholder = new TextBlock { Text = "Bipe o código de barras, digite 3*EAN ou busque o produto (F2)...", FontFamily = DesignSystem.FonteMono, FontSize = 12.5, Foreground = DesignSystem.Tenue, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 12, 0), IsHitTestVisible = false };
            campoLeitura.Children.Add(_txtLeitor);
            campoLeitura.Children.Add(_lblPlaceholder);
            Grid.SetColumn(campoLeitura, 0);

            Button btnPesar = new Button { Content = "Balança", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 44, Margin = new Thickness(0, 0, 8, 0) };
            btnPesar.Click += delegate { LerPesoBalanca(); };
            Grid.SetColumn(btnPesar, 1);

            Button btnLancar = new Button { Content = "Lançar", Style = (Style)Application.Current.Resources["BtnPrimario"], Height = 44, Padding = new Thickness(24, 0, 24, 0) };
            btnLancar.Click += delegate { ProcessarLeitura(_txtLeitor.Text); };
            Grid.SetColumn(btnLancar, 2);

            gridLeitura.Children.Add(campoLeitura);
            gridLeitura.Children.Add(btnPesar);
            gridLeitura.Children.Add(btnLancar);
            arvoreEsq.Children.Add(gridLeitura);

            _txtAviso = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            // Single notice area reused by every message. It is hidden until the first
            // MostrarAviso and hidden again after a successful catalog load.
            _boxAviso = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed, Child = _txtAviso };
            DockPanel.SetDock(_boxAviso, Dock.Top);
            arvoreEsq.Children.Add(_boxAviso);

            // Equipment cards docked at the bottom. Each subtitle block is kept in a field so
            // AtualizarHardwareCards can rewrite it after the equipment dialog.
            UniformGrid gridHw = new UniformGrid { Columns = 4, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(gridHw, Dock.Bottom);
            gridHw.Children.Add(CriarCartaoHw("Leitor", "USB · pronto", out _hwLeitor, delegate { _txtLeitor.Focus(); }, new Thickness(0, 0, 8, 0)));
            gridHw.Children.Add(CriarCartaoHw("NFC-e", _sessao.TemCertificado ? "A1 ativo" : "Sem A1", out _hwNfce, delegate { AbrirHardware(); }, new Thickness(0, 0, 8, 0)));
            gridHw.Children.Add(CriarCartaoHw("Maquininha", "POS · " + _cfg.Maquininha, out _hwMaq, delegate { AbrirHardware(); }, new Thickness(0, 0, 8, 0)));
            gridHw.Children.Add(CriarCartaoHw("Impressora", NomeImpressoraCurto(), out _hwImp, delegate { AbrirHardware(); }, new Thickness(0)));
            arvoreEsq.Children.Add(gridHw);

            // catalogo
            ScrollViewer scrollProdutos = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel stackProdutos = new StackPanel();
            _gridProdutos = new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Top };
            _boxVazioProdutos = new Border
            {
                Background = DesignSystem.Papel,
                BorderBrush = DesignSystem.Linha,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(24),
                Visibility = Visibility.Collapsed,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = "Nenhum produto encontrado", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = "Cadastre produtos no Evledor ERP (ou ajuste a busca acima) e clique em Atualizar.", FontSize = 12, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center }
                    }
                }
            };
            stackProdutos.Children.Add(_gridProdutos);
            stackProdutos.Children.Add(_boxVazioProdutos);
            scrollProdutos.Content = stackProdutos;
            // Added last, so the dock panel gives the product list the space left between the
            // reader row, the notice and the equipment cards.
            arvoreEsq.Children.Add(scrollProdutos);

            paneEsquerdo.Child = arvoreEsq;
            Grid.SetColumn(paneEsquerdo, 0);

            // direita: carrinho + cobranca
            DockPanel paneDireito = new DockPanel();

            Border cabecalhoCupom = new Border { BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 12, 18, 12) };
            DockPanel.SetDock(cabecalhoCupom, Dock.Top);
            Grid gridCabCupom = new Grid();
            gridCabCupom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridCabCupom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridCabCupom.Children.Add(new TextBlock { Text = "Cupom da venda", FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, VerticalAlignment = VerticalAlignment.Center });
            StackPanel botoesCupom = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _txtQtdItens = new TextBlock { Text = "0 itens", FontSize = 12, Foreground = DesignSystem.Suave, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            _btnCpf = new Button { Content = "CPF (F6)", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 28, FontSize = 11.5, Padding = new Thickness(9, 0, 9, 0), Margin = new Thickness(0, 0, 6, 0) };
            _btnCpf.Click += delegate { PedirCpf(); };
            Button btnLimpar = new Button { Content = "Limpar", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 28, FontSize = 11.5, Padding = new Thickness(9, 0, 9, 0) };
            // Clearing resets the discount but keeps the document and the selected payment form.
            btnLimpar.Click += delegate { _carrinho.Clear(); _desconto = 0; AtualizarCupom(); };
            botoesCupom.Children.Add(_txtQtdItens);
            botoesCupom.Children.Add(_btnCpf);
            botoesCupom.Children.Add(btnLimpar);
            Grid.SetColumn(botoesCupom, 1);
            gridCabCupom.Children.Add(botoesCupom);
            cabecalhoCupom.Child = gridCabCupom;
            paneDireito.Children.Add(cabecalhoCupom);

            Border rodapeCupom = new Border { Background = DesignSystem.Rebaixado, BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(18, 14, 18, 18) };
            DockPanel.SetDock(rodapeCupom, Dock.Bottom);
            StackPanel painelFechamento = new StackPanel();

            Grid gridSubtotal = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            gridSubtotal.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridSubtotal.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridSubtotal.Children.Add(new TextBlock { Text = "Subtotal", FontSize = 12.5, Foreground = DesignSystem.Suave });
            _txtSubtotal = new TextBlock { Text = "R$ 0,00", FontFamily = DesignSystem.FonteMono, FontSize = 12.5, Foreground = DesignSystem.Suave };
            Grid.SetColumn(_txtSubtotal, 1);
            gridSubtotal.Children.Add(_txtSubtotal);
            painelFechamento.Children.Add(gridSubtotal);

            Grid gridDesconto = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            gridDesconto.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridDesconto.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button btnDesconto = new Button { Content = "+ Desconto (F8)", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = DesignSystem.Marca, FontSize = 12, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0) };
            btnDesconto.Click += delegate { PedirDesconto(); };
            gridDesconto.Children.Add(btnDesconto);
            _txtDesconto = new TextBlock { Text = "R$ 0,00", FontFamily = DesignSystem.FonteMono, FontSize = 12, Foreground = DesignSystem.Ok };
            Grid.SetColumn(_txtDesconto, 1);
            gridDesconto.Children.Add(_txtDesconto);
            painelFechamento.Children.Add(gridDesconto);

            painelFechamento.Children.Add(new Border { Height = 1, Background = DesignSystem.Linha, Margin = new Thickness(0, 0, 0, 12) });

            Grid gridTotal = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            gridTotal.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridTotal.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridTotal.Children.Add(new TextBlock { Text = "Total a pagar", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, VerticalAlignment = VerticalAlignment.Bottom });
            _txtTotal = new TextBlock { Text = "R$ 0,00", FontFamily = DesignSystem.FonteMono, FontSize = 23, FontWeight = FontWeights.Bold, Foreground = DesignSystem.Tinta };
            Grid.SetColumn(_txtTotal, 1);
            gridTotal.Children.Add(_txtTotal);
            painelFechamento.Children.Add(gridTotal);

            _gridFormas = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 12) };
            painelFechamento.Children.Add(_gridFormas);

            _btnFinalizar = new Button { Content = "Finalizar venda e cobrar (F9)", Style = (Style)Application.Current.Resources["BtnPrimario"], Height = 44 };
            _btnFinalizar.Click += delegate { AbrirCobranca(); };
            painelFechamento.Children.Add(_btnFinalizar);

            rodapeCupom.Child = painelFechamento;
            paneDireito.Children.Add(rodapeCupom);

            // itens
            ScrollViewer scrollCupom = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(18, 6, 18, 6) };
            _listaCupom = new StackPanel();
            scrollCupom.Content = _listaCupom;
            // Added after the header and footer, so the item list takes the remaining height and
            // scrolls.
            paneDireito.Children.Add(scrollCupom);

            Grid.SetColumn(paneDireito, 1);

            workspace.Children.Add(paneEsquerdo);
            workspace.Children.Add(paneDireito);
            arvore.Children.Add(workspace);
            frame.Child = arvore;

            // First refresh of the cash button and the empty cart; both only touch fields already
            // assigned above.
            AtualizarBotaoCaixa();
            AtualizarCupom();
            return frame;
        }

        /// <summary>
        /// Builds a clickable equipment card and hands back its subtitle TextBlock through out, so
        /// the caller can keep it in a field. The click fires on left mouse-up, and hover colors
        /// swap on enter and leave.
        /// </summary>
        private Border CriarCartaoHw(string titulo, string subtitulo, out TextBlock lblSub, Action aoClicar, Thickness margem)
        {
            lblSub = new TextBlock { Text = subtitulo, FontSize = 11.5, Foreground = DesignSystem.Suave, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
            Border card = new Border
            {
                Background = DesignSystem.Superficie,
                BorderBrush = DesignSystem.Linha,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = margem,
                Cursor = Cursors.Hand,
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = titulo, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta },
                        lblSub
                    }
                }
            };
            card.MouseEnter += delegate { card.Background = DesignSystem.Hover; card.BorderBrush = DesignSystem.LinhaForte; };
            card.MouseLeave += delegate { card.Background = DesignSystem.Superficie; card.BorderBrush = DesignSystem.Linha; };
            card.MouseLeftButtonUp += delegate { aoClicar(); };
            return card;
        }

        /// <summary>
        /// Returns the configured printer name, or a fixed label when none is set.
        /// </summary>
        private string NomeImpressoraCurto()
        {
            if (!string.IsNullOrWhiteSpace(_cfg.Impressora)) return _cfg.Impressora;
            return "Bobina 80 mm";
        }

        private void AtualizarHardwareCards()
        {
            // The reader card shows the scale barcode mode whenever that mode is anything other
            // than "desligada".
            _hwLeitor.Text = _cfg.ModoBalancaEan == "desligada" ? "USB · pronto" : "Balança · " + _cfg.ModoBalancaEan;
            _hwNfce.Text = _sessao.TemCertificado ? "A1 ativo" : "Sem A1";
            _hwMaq.Text = "POS · " + _cfg.Maquininha;
            _hwImp.Text = NomeImpressoraCurto();
        }

        private void AtualizarBotaoCaixa()
        {
            // The turn balance is shown only while the turn is open; SaldoAtual itself is computed
            // by TurnoLocal.
            _btnCaixa.Content = _turno.Aberto ? "● Caixa aberto · " + DesignSystem.Moeda(_turno.SaldoAtual) : "● Caixa fechado";
            _btnCaixa.Background = _turno.Aberto ? DesignSystem.OkSuave : DesignSystem.Rebaixado;
            _btnCaixa.Foreground = _turno.Aberto ? DesignSystem.Ok : DesignSystem.Suave;
        }

        /// <summary>
        /// Fetches products and payment forms in one GET on a pool thread and builds both lists
        /// there. Missing keys get defaults: unit "UN", stock-moving true, fiscal code "01". The
        /// lists are then swapped in on the UI thread and re-rendered. Any exception, including one
        /// while reading the reply, puts its message in the notice box and leaves the previous
        /// catalog in place.
        /// </summary>
        private void CarregarCatalogo()
        {
            MostrarAviso("Carregando produtos e estoque...", DesignSystem.Rebaixado, DesignSystem.Suave);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> resp = ApiEvledor.Requisitar("GET", "/api/pdv/app/catalogo?empresa_id=" + _sessao.EmpresaId, null, _sessao.AccessToken, _sessao.EmpresaId);
                    List<ProdutoItem> prods = new List<ProdutoItem>();
                    foreach (Dictionary<string, object> p in ApiEvledor.Lista(resp, "produtos"))
                    {
                        prods.Add(new ProdutoItem
                        {
                            Id = ApiEvledor.Int(p, "id", 0),
                            Sku = ApiEvledor.Str(p, "sku", ""),
                            Nome = ApiEvledor.Str(p, "nome", ""),
                            Ean = ApiEvledor.Str(p, "ean", ""),
                            Ncm = ApiEvledor.Str(p, "ncm", ""),
                            Unidade = ApiEvledor.Str(p, "unidade", "UN"),
                            MovimentaEstoque = ApiEvledor.Bool(p, "movimentaEstoque", true),
                            Preco = ApiEvledor.Dec(p, "preco", 0),
                            Estoque = ApiEvledor.Dec(p, "estoque", 0)
                        });
                    }
                    List<FormaItem> formas = new List<FormaItem>();
                    foreach (Dictionary<string, object> f in ApiEvledor.Lista(resp, "formas"))
                    {
                        formas.Add(new FormaItem
                        {
                            Id = ApiEvledor.Int(f, "id", 0),
                            Nome = ApiEvledor.Str(f, "nome", ""),
                            Tipo = ApiEvledor.Str(f, "tipo", ""),
                            CodigoFiscal = ApiEvledor.Str(f, "codigoFiscal", "01")
                        });
                    }
                    Dispatcher.Invoke(delegate
                    {
                        _catalogo = prods;
                        _formas = formas;
                        // A default is picked only while no form is selected, so Atualizar keeps
                        // the operator's choice. The default is the first form with fiscal code
                        // "17" or a name containing "pix", otherwise the first form.
                        if (_formaId == 0 && _formas.Count > 0)
                        {
                            FormaItem pix = _formas.FirstOrDefault(f => f.CodigoFiscal == "17" || f.Nome.ToLowerInvariant().Contains("pix"));
                            _formaId = (pix ?? _formas[0]).Id;
                        }
                        RenderizarProdutos();
                        RenderizarFormas();
                        _boxAviso.Visibility = Visibility.Collapsed;
                        _txtLeitor.Focus();
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(delegate { MostrarAviso(ex.Message, DesignSystem.ErroSuave, DesignSystem.Erro); });
                }
            });
        }

        /// <summary>
        /// Rebuilds the product cards from the reader text. Empty text shows the first 15 catalog
        /// items. Otherwise it shows items whose lowercased name or SKU contains the text, or whose
        /// EAN contains it, capped at 15. With no match, the empty-state box replaces the grid.
        /// </summary>
        private void RenderizarProdutos()
        {
            _gridProdutos.Children.Clear();
            string q = (_txtLeitor.Text ?? "").Trim().ToLowerInvariant();
            List<ProdutoItem> lista = string.IsNullOrEmpty(q)
                ? _catalogo.Take(15).ToList()
                : _catalogo.Where(p => p.Nome.ToLowerInvariant().Contains(q) || p.Sku.ToLowerInvariant().Contains(q) || p.Ean.Contains(q)).Take(15).ToList();

            _boxVazioProdutos.Visibility = lista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _gridProdutos.Visibility = lista.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            foreach (ProdutoItem p in lista)
            {
                ProdutoItem pLocal = p;
                // Same rule AdicionarProduto enforces. Such cards are only dimmed and stay
                // clickable, and the click then ends in the out-of-stock notice.
                bool semEstoque = !_sessao.PermiteNegativo && p.MovimentaEstoque && p.Estoque <= 0;
                Border card = new Border
                {
                    Background = DesignSystem.Papel,
                    BorderBrush = DesignSystem.Linha,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(12, 11, 12, 11),
                    Margin = new Thickness(0, 0, 8, 8),
                    Cursor = Cursors.Hand,
                    Opacity = semEstoque ? 0.6 : 1
                };
                Grid inner = new Grid();
                inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
                inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                TextBlock nome = new TextBlock { Text = p.Nome, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetRow(nome, 0);
                TextBlock barras = new TextBlock { Text = string.IsNullOrEmpty(p.Ean) ? p.Sku : p.Ean, FontFamily = DesignSystem.FonteMono, FontSize = 11, Foreground = DesignSystem.Suave, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0) };
                Grid.SetRow(barras, 1);

                Grid linha = new Grid();
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBlock preco = new TextBlock { Text = p.Preco > 0 ? DesignSystem.Moeda(p.Preco) : "Sem preço", FontFamily = p.Preco > 0 ? DesignSystem.FonteMono : DesignSystem.FonteSans, FontSize = 13, FontWeight = p.Preco > 0 ? FontWeights.Bold : FontWeights.Medium, Foreground = p.Preco > 0 ? DesignSystem.Tinta : DesignSystem.Suave, VerticalAlignment = VerticalAlignment.Center };
                // Products that don't move stock show "Livre" instead of a quantity and unit.
                Border pillEstoque = new Border
                {
                    Background = semEstoque ? DesignSystem.ErroSuave : DesignSystem.OkSuave,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    Child = new TextBlock { Text = !p.MovimentaEstoque ? "Livre" : DesignSystem.Numero(p.Estoque) + " " + p.Unidade, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = semEstoque ? DesignSystem.Erro : DesignSystem.Ok }
                };
                Grid.SetColumn(pillEstoque, 1);
                linha.Children.Add(preco);
                linha.Children.Add(pillEstoque);
                Grid.SetRow(linha, 3);

                inner.Children.Add(nome);
                inner.Children.Add(barras);
                inner.Children.Add(linha);
                card.Child = inner;
                card.MouseEnter += delegate { card.Background = DesignSystem.Superficie; card.BorderBrush = DesignSystem.LinhaForte; };
                card.MouseLeave += delegate { card.Background = DesignSystem.Papel; card.BorderBrush = DesignSystem.Linha; };
                // The click follows the current mode: open the price check, or add one unit at
                // catalog price.
                card.MouseLeftButtonUp += delegate
                {
                    if (_modoVerificador) { MostrarVerificador(pLocal); }
                    else { AdicionarProduto(pLocal, 1); }
                };
                _gridProdutos.Children.Add(card);
            }
        }

        /// <summary>
        /// Clicking a form stores its id and rebuilds all the buttons, so the active style moves to
        /// it.
        /// </summary>
        private void RenderizarFormas()
        {
            _gridFormas.Children.Clear();
            foreach (FormaItem f in _formas.Take(4))
            {
                FormaItem fLocal = f;
                bool ativa = f.Id == _formaId;
                Button btn = new Button { Content = f.Nome, Style = (Style)Application.Current.Resources[ativa ? "BtnFormaAtiva" : "BtnForma"], Margin = new Thickness(3) };
                btn.Click += delegate { _formaId = fLocal.Id; RenderizarFormas(); };
                _gridFormas.Children.Add(btn);
            }
        }

        /// <summary>
        /// Turns reader text into a product and quantity. An optional prefix "n*", "nx" or "nX"
        /// sets the quantity: "3*7891234" gives 3 of term "7891234", and "1,5 x arroz" gives 1.5 of
        /// "arroz". A zero or unparsable prefix leaves the whole text as the term with quantity 1.
        /// </summary>
        private void ProcessarLeitura(string entradaBruta)
        {
            string entrada = (entradaBruta ?? "").Trim();
            if (string.IsNullOrEmpty(entrada)) return;

            decimal qtd = 1;
            string termo = entrada;
            Match mQtd = Regex.Match(entrada, @"^(\d+(?:[.,]\d+)?)\s*[*xX]\s*(.+)$");
            decimal qNum;
            if (mQtd.Success && decimal.TryParse(mQtd.Groups[1].Value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out qNum) && qNum > 0)
            {
                qtd = qNum;
                termo = mQtd.Groups[2].Value.Trim();
            }

            decimal? precoBalanca = null;
            // With scale barcodes on, a 13-digit code starting with 2 is split: digits 1–5 form
            // the PLU, leading zeros dropped, and digits 6–10 form a value. In "peso" mode
            // value/1000 replaces any prefix quantity; in any other mode value/100 becomes the
            // unit price. E.g. 2001230015009 gives PLU "123" and value 1500, so quantity 1.5 or R$
            // 15.00.
            if (_cfg.ModoBalancaEan != "desligada" && Regex.IsMatch(termo, @"^2\d{12}$"))
            {
                string plu = termo.Substring(1, 5).TrimStart('0');
                decimal valor = decimal.Parse(termo.Substring(6, 5));
                if (_cfg.ModoBalancaEan == "peso") qtd = valor / 1000;
                else precoBalanca = valor / 100;
                termo = plu;
            }

            string low = termo.ToLowerInvariant();
            // An exact EAN or case-insensitive SKU match wins. Failing that, the first product
            // whose name contains the term is used, so a scale PLU is looked up as its trimmed
            // digits.
            ProdutoItem prod = _catalogo.FirstOrDefault(p => p.Ean == termo || p.Sku.Equals(termo, StringComparison.OrdinalIgnoreCase))
                ?? _catalogo.FirstOrDefault(p => p.Nome.ToLowerInvariant().Contains(low));

            if (prod == null)
            {
                if (_cfg.SomBip) HardwareWindows.Bip(false);
                MostrarAviso("Nenhum produto encontrado para \"" + termo + "\".", DesignSystem.ErroSuave, DesignSystem.Erro);
                // Selecting the text lets the next scan or keystroke replace it.
                _txtLeitor.SelectAll();
                return;
            }

            // Clearing fires TextChanged, which restores the unfiltered product grid.
            _txtLeitor.Clear();
            if (_modoVerificador) { MostrarVerificador(prod); return; }
            AdicionarProduto(prod, qtd, precoBalanca);
        }

        /// <summary>
        /// Shows product details in a Yes/No box. Yes leaves price-check mode, resets the F4 button
        /// colors and adds one unit at catalog price; No leaves the mode on.
        /// </summary>
        private void MostrarVerificador(ProdutoItem p)
        {
            if (_cfg.SomBip) HardwareWindows.Bip(true);
            string txt = string.Format("{0}\nSKU: {1}   EAN: {2}\nNCM: {3}\n\nPreço: {4} / {5}\nEstoque: {6} {5}\n\nAdicionar 1 unidade ao cupom?",
                p.Nome, p.Sku, string.IsNullOrEmpty(p.Ean) ? "—" : p.Ean, string.IsNullOrEmpty(p.Ncm) ? "—" : p.Ncm,
                p.Preco > 0 ? DesignSystem.Moeda(p.Preco) : "Sem preço", p.Unidade, DesignSystem.Numero(p.Estoque));
            if (MessageBox.Show(this, txt, "Verificador de preço (F4)", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                _modoVerificador = false;
                _btnVerificador.Background = DesignSystem.Superficie;
                _btnVerificador.Foreground = DesignSystem.Tinta;
                AdicionarProduto(p, 1);
            }
        }

        /// <summary>
        /// Adds a quantity to the cart after the stock and price checks. The unit price is the
        /// override when it is above zero, else the catalog price. When that is zero or less the
        /// operator is asked for a price, and a blank answer, cancel or non-positive value returns
        /// without touching the cart.
        /// </summary>
        private void AdicionarProduto(ProdutoItem prod, decimal qtd, decimal? precoOverride = null)
        {
            if (!_sessao.PermiteNegativo && prod.MovimentaEstoque && prod.Estoque <= 0)
            {
                if (_cfg.SomBip) HardwareWindows.Bip(false);
                MostrarAviso("\"" + prod.Nome + "\" está sem estoque disponível (saldo 0).", DesignSystem.ErroSuave, DesignSystem.Erro);
                return;
            }
            decimal unit = precoOverride.HasValue && precoOverride.Value > 0 ? precoOverride.Value : prod.Preco;
            if (unit <= 0)
            {
                string txt = PedirTexto("Informar preço", "\"" + prod.Nome + "\" está sem preço na tabela. Digite o valor unitário (R$):", "");
                if (string.IsNullOrWhiteSpace(txt)) return;
                decimal valor;
                if (!decimal.TryParse(txt.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valor) || valor <= 0)
                {
                    MostrarAviso("Informe um preço maior que zero.", DesignSystem.ErroSuave, DesignSystem.Erro);
                    return;
                }
                unit = valor;
            }
            // Lines merge only on the same product id and the same unit price, so a scale-priced
            // and a catalog-priced sale of one product stay separate. New lines go to index 0,
            // which LerPesoBalanca relies on.
            ItemCarrinho existente = _carrinho.FirstOrDefault(i => i.Produto.Id == prod.Id && i.ValorUnitario == unit);
            if (existente != null) existente.Quantidade += qtd;
            else _carrinho.Insert(0, new ItemCarrinho { Produto = prod, Quantidade = qtd, ValorUnitario = unit });

            if (_cfg.SomBip) HardwareWindows.Bip(true);
            MostrarAviso(string.Format("+ {0} × {1} ({2})", DesignSystem.Numero(qtd), prod.Nome, DesignSystem.Moeda(unit)), DesignSystem.OkSuave, DesignSystem.Ok);
            AtualizarCupom();
        }

        /// <summary>
        /// Rebuilds the cart list and every total from _carrinho, _desconto and _cpfNota; every
        /// cart change ends by calling it.
        /// </summary>
        private void AtualizarCupom()
        {
            _listaCupom.Children.Clear();
            if (_carrinho.Count == 0)
            {
                _listaCupom.Children.Add(new StackPanel
                {
                    Margin = new Thickness(0, 64, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = "Caixa livre", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = "Bipe um produto no leitor USB/Bluetooth ou clique em um item ao lado.", FontSize = 12, Foreground = DesignSystem.Suave, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 250, Margin = new Thickness(0, 5, 0, 0) }
                    }
                });
            }
            else
            {
                for (int i = 0; i < _carrinho.Count; i++)
                {
                    // Index and item are captured per row for the buttons. The list is rebuilt
                    // after each change, so the index stays in step with _carrinho.
                    int idx = i;
                    ItemCarrinho item = _carrinho[i];
                    Border linha = new Border { BorderBrush = DesignSystem.Linha, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 10, 0, 10) };
                    Grid grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });

                    StackPanel esq = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                    esq.Children.Add(new TextBlock { Text = item.Produto.Nome, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, TextTrimming = TextTrimming.CharacterEllipsis });
                    esq.Children.Add(new TextBlock { Text = DesignSystem.Moeda(item.ValorUnitario) + " / " + item.Produto.Unidade, FontSize = 11.5, Foreground = DesignSystem.Suave });
                    Grid.SetColumn(esq, 0);

                    StackPanel qtd = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    Button menos = new Button { Content = "−", Style = (Style)Application.Current.Resources["BtnSecundario"], Width = 26, Height = 26, Padding = new Thickness(0) };
                    menos.Click += delegate
                    {
                        // Minus steps by whole units, so a weighed line at 0.4 drops to -0.6 and
                        // is removed, like any line that reaches zero or less.
                        item.Quantidade -= 1;
                        if (item.Quantidade <= 0) _carrinho.RemoveAt(idx);
                        AtualizarCupom();
                    };
                    TextBlock txtQtd = new TextBlock { Text = DesignSystem.Numero(item.Quantidade), FontFamily = DesignSystem.FonteMono, FontSize = 12.5, FontWeight = FontWeights.Bold, Width = 34, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    Button mais = new Button { Content = "+", Style = (Style)Application.Current.Resources["BtnSecundario"], Width = 26, Height = 26, Padding = new Thickness(0) };
                    mais.Click += delegate { item.Quantidade += 1; AtualizarCupom(); };
                    qtd.Children.Add(menos);
                    qtd.Children.Add(txtQtd);
                    qtd.Children.Add(mais);
                    Grid.SetColumn(qtd, 1);

                    TextBlock sub = new TextBlock { Text = DesignSystem.Moeda(item.Subtotal), FontFamily = DesignSystem.FonteMono, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = DesignSystem.Tinta, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(sub, 2);

                    grid.Children.Add(esq);
                    grid.Children.Add(qtd);
                    grid.Children.Add(sub);
                    linha.Child = grid;
                    _listaCupom.Children.Add(linha);
                }
            }

            decimal subtotal = _carrinho.Sum(i => i.Subtotal);
            // The discount is capped one cent below the subtotal, so the total stays at least 0.01
            // while there are items. E.g. a subtotal of 10.00 with discount 15 gives 9.99 off and
            // 0.01 to pay; an empty cart gives a cap of 0. AbrirCobranca repeats this formula, and
            // the two must stay in step.
            decimal descontoLimitado = Math.Min(_desconto, Math.Max(0, subtotal - 0.01m));
            decimal total = Math.Max(0, Math.Round(subtotal - descontoLimitado, 2));
            // Sum of quantities, so weighed lines count by weight; only exactly 1 takes the
            // singular label.
            decimal itensQtd = _carrinho.Sum(i => i.Quantidade);

            _txtQtdItens.Text = DesignSystem.Numero(itensQtd) + (itensQtd == 1 ? " item" : " itens");
            _txtSubtotal.Text = DesignSystem.Moeda(subtotal);
            _txtDesconto.Text = descontoLimitado > 0 ? "− " + DesignSystem.Moeda(descontoLimitado) : "R$ 0,00";
            _txtTotal.Text = DesignSystem.Moeda(total);
            // Finalizing needs items and a session allowed to invoice; AbrirCobranca checks the
            // same two conditions for F9.
            _btnFinalizar.IsEnabled = _carrinho.Count > 0 && _sessao.PodeFaturar;
            _btnCpf.Content = string.IsNullOrEmpty(_cpfNota) ? "CPF (F6)" : "CPF OK";
            _btnCpf.Background = string.IsNullOrEmpty(_cpfNota) ? DesignSystem.Superficie : DesignSystem.OkSuave;
            _btnCpf.Foreground = string.IsNullOrEmpty(_cpfNota) ? DesignSystem.Tinta : DesignSystem.Ok;
        }

        /// <summary>
        /// Each call overwrites the previous message and colors and makes the box visible.
        /// </summary>
        private void MostrarAviso(string texto, Brush fundo, Brush cor)
        {
            _boxAviso.Background = fundo;
            _txtAviso.Foreground = cor;
            _txtAviso.Text = texto;
            _boxAviso.Visibility = Visibility.Visible;
        }

        // === Modo verificador de preco ===
        private void AlternarVerificador()
        {
            // Flips price-check mode, recolors the F4 button, announces the new mode and returns
            // focus to the reader so the next scan lands there.
            _modoVerificador = !_modoVerificador;
            _btnVerificador.Background = _modoVerificador ? DesignSystem.Marca : DesignSystem.Superficie;
            _btnVerificador.Foreground = _modoVerificador ? Brushes.White : DesignSystem.Tinta;
            MostrarAviso(
                _modoVerificador ? "VERIFICADOR DE PREÇO ATIVO (F4) — Bipe ou clique em um produto para consultar." : "Modo venda ativo.",
                _modoVerificador ? DesignSystem.AlertaSuave : DesignSystem.Rebaixado,
                _modoVerificador ? DesignSystem.Alerta : DesignSystem.Suave);
            _txtLeitor.Focus();
        }

        // === Balanca ===
        private void LerPesoBalanca()
        {
            // Without a configured COM port, the equipment dialog opens so the port can be set.
            if (string.IsNullOrWhiteSpace(_cfg.PortaBalanca))
            {
                MostrarAviso("Configure primeiro a porta COM da balança em Equipamentos (F10).", DesignSystem.AlertaSuave, DesignSystem.Alerta);
                AbrirHardware();
                return;
            }
            try
            {
                // Reads synchronously on the UI thread; any exception it throws is shown in the
                // notice box with an error beep.
                decimal pesoKg = HardwareWindows.LerPesoBalanca(_cfg.PortaBalanca, _cfg.BaudBalanca);
                // With a cart and a positive weight, the weight becomes the quantity of the top
                // line, the newest inserted one. Otherwise it goes into the reader as a prefix
                // such as "1.25*", so the next scan adds that product with that quantity.
                if (_carrinho.Count > 0 && pesoKg > 0)
                {
                    _carrinho[0].Quantidade = pesoKg;
                    AtualizarCupom();
                    MostrarAviso("Peso lido (" + _cfg.PortaBalanca + "): " + DesignSystem.Numero(pesoKg) + " kg aplicado.", DesignSystem.OkSuave, DesignSystem.Ok);
                }
                else
                {
                    _txtLeitor.Text = pesoKg.ToString("0.###", CultureInfo.InvariantCulture) + "*";
                    _txtLeitor.CaretIndex = _txtLeitor.Text.Length;
                    _txtLeitor.Focus();
                }
                if (_cfg.SomBip) HardwareWindows.Bip(true);
            }
            catch (Exception ex)
            {
                if (_cfg.SomBip) HardwareWindows.Bip(false);
                MostrarAviso(ex.Message, DesignSystem.ErroSuave, DesignSystem.Erro);
            }
        }

        private void PedirCpf()
        {
            // Null means the dialog was cancelled, and the stored document is kept; an empty
            // answer clears it. Non-digits are stripped, e.g. "12.345-6" becomes "123456".
            string txt = PedirTexto("CPF / CNPJ na nota (F6)", "Informe o CPF ou CNPJ do consumidor (vazio para consumidor final):", _cpfNota);
            if (txt != null)
            {
                _cpfNota = Regex.Replace(txt, @"\D", "");
                AtualizarCupom();
            }
        }

        private void PedirDesconto()
        {
            // Ignored on an empty cart. The box opens with the current discount formatted with
            // DesignSystem.PtBr.
            if (_carrinho.Count == 0) return;
            string txt = PedirTexto("Desconto na venda (F8)", "Informe o desconto em reais (ex: 5,00):", _desconto > 0 ? _desconto.ToString("0.00", DesignSystem.PtBr) : "");
            decimal v;
            // Comma or dot is accepted as the decimal mark. Cancel, unparsable or negative input
            // keeps the old discount, and the stored value is not clamped here.
            if (txt != null && decimal.TryParse(txt.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out v) && v >= 0)
            {
                _desconto = v;
                AtualizarCupom();
            }
        }

        /// <summary>
        /// Opens the charge dialog with the cart, the clamped total and discount, the selected
        /// form, the document and the server caixa id. Only a true result with Concluida set makes
        /// the sale take effect locally. Stock of stock-moving products is then reduced, floored at
        /// zero, and an open turn's totals grow and are saved. Finally the cart, discount and
        /// document are reset.
        /// </summary>
        private void AbrirCobranca()
        {
            if (_carrinho.Count == 0 || !_sessao.PodeFaturar) return;
            decimal subtotal = _carrinho.Sum(i => i.Subtotal);
            decimal descontoLimitado = Math.Min(_desconto, Math.Max(0, subtotal - 0.01m));
            decimal total = Math.Max(0, Math.Round(subtotal - descontoLimitado, 2));

            JanelaCobrar janela = new JanelaCobrar(_sessao, _cfg, _formas, _formaId, _carrinho, total, descontoLimitado, _cpfNota, _turno.CaixaId) { Owner = this };
            if (janela.ShowDialog() == true && janela.Concluida)
            {
                if (_cfg.SomBip) HardwareWindows.Bip(true);
                foreach (ItemCarrinho it in _carrinho)
                {
                    if (it.Produto.MovimentaEstoque)
                        it.Produto.Estoque = Math.Max(0, it.Produto.Estoque - it.Quantidade);
                }
                if (_turno.Aberto)
                {
                    // The dialog's ValorFinal is added, not the total computed above.
                    _turno.TotalVendas += janela.ValorFinal;
                    _turno.QuantidadeVendas += 1;
                    Armazenamento.SalvarTurno(_sessao.EmpresaId, _turno);
                    AtualizarBotaoCaixa();
                }
                _carrinho.Clear();
                _desconto = 0;
                _cpfNota = "";
                // Re-rendering the products refreshes their stock pills after the decrease.
                RenderizarProdutos();
                AtualizarCupom();
                MostrarAviso(janela.ResumoFinal, DesignSystem.OkSuave, DesignSystem.Ok);
                _txtLeitor.Focus();
            }
        }

        /// <summary>
        /// Config is replaced and saved only on OK, and the new scale mode applies from the next
        /// reading.
        /// </summary>
        private void AbrirHardware()
        {
            JanelaHardware janela = new JanelaHardware(_sessao, _cfg) { Owner = this };
            if (janela.ShowDialog() == true)
            {
                _cfg = janela.ConfigAtualizada;
                Armazenamento.SalvarConfig(_cfg);
                AtualizarHardwareCards();
            }
        }

        /// <summary>
        /// On OK the dialog's turn replaces the local one, is saved, and the cash button is
        /// refreshed.
        /// </summary>
        private void AbrirCaixa()
        {
            JanelaCaixa janela = new JanelaCaixa(_sessao, _turno) { Owner = this };
            if (janela.ShowDialog() == true)
            {
                _turno = janela.TurnoAtualizado;
                Armazenamento.SalvarTurno(_sessao.EmpresaId, _turno);
                AtualizarBotaoCaixa();
            }
        }

        /// <summary>
        /// Handled on PreviewKeyDown, so the function keys work whatever control has focus, the
        /// reader included. Escape only refocuses the reader and is not marked handled.
        /// </summary>
        private void AoTeclar(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2) { e.Handled = true; _txtLeitor.Focus(); _txtLeitor.SelectAll(); }
            else if (e.Key == Key.F4) { e.Handled = true; AlternarVerificador(); }
            else if (e.Key == Key.F6) { e.Handled = true; PedirCpf(); }
            else if (e.Key == Key.F8) { e.Handled = true; PedirDesconto(); }
            else if (e.Key == Key.F9) { e.Handled = true; AbrirCobranca(); }
            else if (e.Key == Key.F10) { e.Handled = true; AbrirHardware(); }
            else if (e.Key == Key.Escape) { _txtLeitor.Focus(); }
        }

        /// <summary>
        /// Modal text prompt owned by this window. Confirm or Enter returns the text, even when
        /// empty; Cancel, Escape or closing the window returns null, which callers treat as cancel.
        /// </summary>
        private string PedirTexto(string titulo, string descricao, string inicial)
        {
            Window janela = new Window
            {
                Title = titulo,
                Owner = this,
                Width = 410,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = DesignSystem.Superficie
            };
            StackPanel painel = new StackPanel { Margin = new Thickness(22) };
            painel.Children.Add(new TextBlock { Text = descricao, FontSize = 13, Foreground = DesignSystem.Suave, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            TextBox tb = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, Text = inicial, Margin = new Thickness(0, 0, 0, 16) };
            painel.Children.Add(tb);
            StackPanel acoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnCancel = new Button { Content = "Cancelar", Style = (Style)Application.Current.Resources["BtnSecundario"], IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
            Button btnOk = new Button { Content = "Confirmar", Style = (Style)Application.Current.Resources["BtnPrimario"], Height = 36, IsDefault = true };
            btnOk.Click += delegate { janela.DialogResult = true; janela.Close(); };
            acoes.Children.Add(btnCancel);
            acoes.Children.Add(btnOk);
            painel.Children.Add(acoes);
            janela.Content = painel;
            // Focusing and selecting the initial text lets typing replace it.
            janela.Loaded += delegate { tb.Focus(); tb.SelectAll(); };
            return janela.ShowDialog() == true ? tb.Text : null;
        }
    }
}
