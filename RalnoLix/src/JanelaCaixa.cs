using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RalnoLix
{
    /// <summary>
    /// Gerenciamento do turno de caixa do PDV: sem turno aberto, permite a abertura informando o
    /// fundo de troco. Com o turno aberto exibe o fundo, o total de vendas, suprimentos e sangrias,
    /// e permite registrar suprimento/sangria ou fechar o caixa.
    /// </summary>
    class JanelaCaixa : Window
    {
        /// <summary>Estado do turno após as operações feitas nesta janela.</summary>
        public TurnoLocal TurnoAtualizado { get; private set; }

        /// <param name="sessao">Sessão autenticada do PDV.</param>
        /// <param name="atual">Turno atual.</param>
        public JanelaCaixa(SessaoPdv sessao, TurnoLocal atual)
        {
            TurnoAtualizado = atual;
            Title = "Caixa do turno · " + sessao.EmpresaNome;
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = DesignSystem.Superficie;

            var pilha = new StackPanel { Margin = new Thickness(24) };
            pilha.Children.Add(new TextBlock { Text = "Caixa do turno", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = DesignSystem.Tinta, Margin = new Thickness(0, 0, 0, 12) });

            // Only one of the two layouts is ever built. Opening a shift needs a new dialog after
            // this one closes with the shift open.
            if (!atual.Aberto)
            {
                pilha.Children.Add(new TextBlock { Text = "Informe o fundo de troco inicial para abrir o turno deste caixa:", FontSize = 13, Foreground = DesignSystem.Suave, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
                var txtFundo = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, Text = "200,00", Margin = new Thickness(0, 0, 0, 16) };
                pilha.Children.Add(txtFundo);
                var abrir = new Button { Content = "Abrir caixa agora", Style = (Style)Application.Current.Resources["BtnPrimario"], IsDefault = true };
                abrir.Click += (s, e) =>
                {
                    decimal fundo;
                    // The comma becomes a dot so "200,00" parses as 200.00 under the invariant
                    // culture. Text that does not parse opens nothing, and the window stays open.
                    if (!decimal.TryParse(txtFundo.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out fundo)) return;
                    // Negative input is clamped, so the opening float is never below zero.
                    fundo = Math.Max(0, fundo);
                    // caixaId stays 0 if the response has no "caixa" map. Later movements and
                    // the close send a null caixaId whenever it is 0.
                    int caixaId = 0;
                    // A failed call leaves the shift closed, with the window open.
                    var resp = EnviarAcao(sessao, new { acao = "abrir", empresaId = sessao.EmpresaId, pcNome = Environment.MachineName, versao = "1.2.0", fundoTroco = fundo }, "Falha ao abrir o caixa.");
                    if (resp == null) return;
                    var c = ApiEvledor.Mapa(resp, "caixa");
                    if (c != null) caixaId = ApiEvledor.Int(c, "id");
                    // Only these fields are set, so every total starts at its default.
                    TurnoAtualizado = new TurnoLocal { CaixaId = caixaId, Aberto = true, FundoInicial = fundo, AbertoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm") };
                    DialogResult = true;
                    Close();
                };
                pilha.Children.Add(abrir);
            }
            else
            {
                // Resumo do turno
                var resumo = new Border
                {
                    Background = DesignSystem.Papel,
                    BorderBrush = DesignSystem.Linha,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 0, 14),
                    Child = new TextBlock
                    {
                        FontFamily = DesignSystem.FonteMono,
                        FontSize = 12.5,
                        Foreground = DesignSystem.Tinta,
                        Text = "Aberto em:    " + atual.AbertoEm + "\n" +
                               "Fundo:        " + DesignSystem.Moeda(atual.FundoInicial) + "\n" +
                               "Vendas (" + atual.QuantidadeVendas + "):  " + DesignSystem.Moeda(atual.TotalVendas) + "\n" +
                               "Suprimentos:  " + DesignSystem.Moeda(atual.TotalSuprimentos) + "\n" +
                               "Sangrias:     " + DesignSystem.Moeda(atual.TotalSangrias) + "\n" +
                               "-----------------------------\n" +
                               "SALDO ATUAL:  " + DesignSystem.Moeda(atual.SaldoAtual)
                    }
                };
                pilha.Children.Add(resumo);

                pilha.Children.Add(new TextBlock { Text = "Lançar suprimento ou sangria (R$)", FontSize = 12, Foreground = DesignSystem.Suave, Margin = new Thickness(0, 0, 0, 6) });
                var linhaMov = new Grid { Margin = new Thickness(0, 0, 0, 16) };
                linhaMov.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linhaMov.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                linhaMov.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linhaMov.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                linhaMov.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var txtVal = new TextBox { Style = (Style)Application.Current.Resources["CampoTexto"], FontFamily = DesignSystem.FonteMono, Height = 36 };
                Grid.SetColumn(txtVal, 0);
                var btnSuprimento = new Button { Content = "+ Suprimento", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 36 };
                btnSuprimento.Click += (s, e) =>
                {
                    decimal v;
                    // Empty, unparseable, zero or negative values do nothing, and the window stays
                    // open. The same comma-to-dot rule as the opening float applies, so "50,5"
                    // becomes 50.5.
                    if (decimal.TryParse(txtVal.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0)
                    {
                        // A failed call changes nothing locally, with the window open. `atual`
                        // is the same object assigned to TurnoAtualizado in the constructor, so
                        // the caller sees the change through that property.
                        if (EnviarAcao(sessao, new { acao = "suprimento", empresaId = sessao.EmpresaId, caixaId = atual.CaixaId > 0 ? (int?)atual.CaixaId : null, valor = v }, "Falha ao lançar o suprimento.") == null) return;
                        // SaldoAtual is not recalculated here. The summary box is built once, so
                        // this dialog closes after each movement rather than refreshing it.
                        atual.TotalSuprimentos += v;
                        DialogResult = true; Close();
                    }
                };
                Grid.SetColumn(btnSuprimento, 2);
                var btnSangria = new Button { Content = "− Sangria", Style = (Style)Application.Current.Resources["BtnSecundario"], Height = 36 };
                btnSangria.Click += (s, e) =>
                {
                    decimal v;
                    if (decimal.TryParse(txtVal.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0)
                    {
                        // This mirrors the supply case with "sangria": the same validation, the
                        // same null caixaId when it is 0, and a failed call changes nothing.
                        if (EnviarAcao(sessao, new { acao = "sangria", empresaId = sessao.EmpresaId, caixaId = atual.CaixaId > 0 ? (int?)atual.CaixaId : null, valor = v }, "Falha ao lançar a sangria.") == null) return;
                        atual.TotalSangrias += v;
                        DialogResult = true; Close();
                    }
                };
                Grid.SetColumn(btnSangria, 4);
                linhaMov.Children.Add(txtVal);
                linhaMov.Children.Add(btnSuprimento);
                linhaMov.Children.Add(btnSangria);
                pilha.Children.Add(linhaMov);

                var linha = new Grid();
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var fechar = new Button { Content = "Fechar turno", Style = (Style)Application.Current.Resources["BtnSecundario"], Foreground = DesignSystem.Erro, Height = 38 };
                fechar.Click += (s, e) =>
                {
                    // Confirmation comes before any server call. Answering No returns without
                    // changing the shift.
                    var r = MessageBox.Show(this, "Fechar turno com saldo " + DesignSystem.Moeda(atual.SaldoAtual) + "?", "Fechar caixa", MessageBoxButton.YesNo);
                    if (r != MessageBoxResult.Yes) return;
                    // A failed call keeps the shift open, with its totals.
                    if (EnviarAcao(sessao, new { acao = "fechar", empresaId = sessao.EmpresaId, caixaId = atual.CaixaId > 0 ? (int?)atual.CaixaId : null }, "Falha ao fechar o caixa.") == null) return;
                    // A fresh closed shift replaces the old one, so all totals and the CaixaId are
                    // discarded locally once the server has closed the register.
                    TurnoAtualizado = new TurnoLocal { Aberto = false };
                    DialogResult = true;
                    Close();
                };
                Grid.SetColumn(fechar, 0);
                // With IsCancel, Escape and this button close the dialog without setting
                // DialogResult to true, and TurnoAtualizado still holds the unchanged shift.
                var voltar = new Button { Content = "Voltar", Style = (Style)Application.Current.Resources["BtnPrimario"], Height = 38, IsCancel = true };
                Grid.SetColumn(voltar, 2);
                linha.Children.Add(fechar); linha.Children.Add(voltar);
                pilha.Children.Add(linha);
            }
            Content = pilha;
        }

        /// <summary>
        /// Posts one register action; the "acao" field selects it, as the same endpoint handles
        /// abrir, suprimento, sangria and fechar. A call that fails or a reply without ok is shown
        /// and gives null.
        /// </summary>
        private Dictionary<string, object> EnviarAcao(SessaoPdv sessao, object corpo, string falha)
        {
            try
            {
                var resp = ApiEvledor.Requisitar("POST", "/api/pdv/app/caixa", corpo, sessao.AccessToken, sessao.EmpresaId);
                if (!ApiEvledor.Bool(resp, "ok")) throw new Exception(ApiEvledor.Str(resp, "erro", falha));
                return resp;
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Caixa"); return null; }
        }
    }
}
