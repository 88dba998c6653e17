/*
 * A WPF installer window built entirely in code: the constructor builds the layout and the button
 * styles, and keeps in fields the controls that the install step later reads. Clicking the primary
 * button runs Instalar on the UI thread. It stops running copies of the app, writes the embedded
 * executable resource into the chosen folder, and writes an uninstall batch file. It then
 * registers an Uninstall entry under the current user's registry hive, optionally creates
 * shortcuts through the WScript.Shell COM object, and finally launches the app or shows a message
 * before closing. An exception anywhere in that sequence resets the progress UI and reports the
 * message, but steps already completed are left in place.
 */
using System;
using Controls = System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace InstaladorRalnoLix
{
    internal static class Program
    {
        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment, and the late-bound COM shortcut
        /// object created later also runs on this thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            var app = new Application();
            // Run shows the window and blocks in the message loop; with the default shutdown mode,
            // closing this only window ends the process.
            app.Run(new JanelaInstalador());
        }
    }

    internal class JanelaInstalador : Window
    {
        /// <summary>
        /// The same constant feeds the window title, the header subtitle and the DisplayVersion
        /// registry value, so changing it updates all three.
        /// </summary>
        private const string Versao = "1.2.0";
        /// <summary>
        /// Only controls that Instalar reads or toggles are kept in fields; the rest of the tree is
        /// held only by its parent panels.
        /// </summary>
        private readonly Controls.TextBox _txtPasta;
        private readonly Controls.CheckBox _chkDesktop;
        private readonly Controls.CheckBox _chkIniciar;
        private readonly Controls.CheckBox _chkAbrir;
        private readonly Controls.ProgressBar _barra;
        private readonly Controls.TextBlock _txtStatus;
        private readonly Controls.Button _btnInstalar;

        public JanelaInstalador()
        {
            Title = "Instalador · Evledor PDV " + Versao;
            Width = 540;
            // Width is fixed while height follows the stacked content, and NoResize keeps the user
            // from changing either.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Cor("#F6F3EF");

            // The styles must be merged before the buttons are built, because the buttons fetch
            // them by key from the window's Resources, which also searches merged dictionaries.
            // The primary style's IsEnabled trigger gives the greyed look while Instalar runs.
            Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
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
            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#8F3817'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Background' Value='#EFE9E2'/><Setter Property='Foreground' Value='#9B8F84'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style x:Key='BtnSec' TargetType='Button'>
    <Setter Property='Background' Value='#FFFFFF'/>
    <Setter Property='Foreground' Value='#1E1813'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='Height' Value='40'/>
    <Setter Property='Padding' Value='14,0'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='#E5DDD4' BorderThickness='1' CornerRadius='7' Padding='{TemplateBinding Padding}'>
            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#F2ECE5'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>"));

            var root = new Controls.StackPanel();

            // Cabeçalho
            var header = new Controls.Border
            {
                Background = Brushes.White,
                BorderBrush = Cor("#E5DDD4"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(26, 20, 26, 20)
            };
            var headerWrap = new Controls.StackPanel();
            var headerPanel = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal };
            var icon = new Controls.Border
            {
                Width = 34, Height = 34, Background = Cor("#A8441F"),
                CornerRadius = new CornerRadius(8),
                Child = new Controls.TextBlock
                {
                    Text = "{a}", Foreground = Brushes.White, FontSize = 14,
                    FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0)
                }
            };
            headerPanel.Children.Add(icon);
            var headerText = new Controls.StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            headerText.Children.Add(new Controls.TextBlock
            {
                Text = "Evledor PDV · Frente de Caixa", FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = Cor("#1E1813")
            });
            headerText.Children.Add(new Controls.TextBlock
            {
                Text = "Versão " + Versao + " · Aplicativo nativo para Windows (sem navegador)",
                FontSize = 12, Foreground = Cor("#62574D")
            });
            headerPanel.Children.Add(headerText);
            headerWrap.Children.Add(headerPanel);
            header.Child = headerWrap;
            root.Children.Add(header);

            // Corpo
            var body = new Controls.StackPanel { Margin = new Thickness(26, 20, 26, 24) };

            body.Children.Add(new Controls.TextBlock
            {
                Text = "Pasta de instalação", FontSize = 12.5, FontWeight = FontWeights.Medium,
                Foreground = Cor("#62574D"), Margin = new Thickness(0, 0, 0, 6)
            });
            // The default is a per-user path under LocalApplicationData\Programs, e.g.
            // ...\AppData\Local\Programs\ followed by the product folder.
            string pastaPadrao = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Evledor PDV");
            _txtPasta = new Controls.TextBox
            {
                Text = pastaPadrao, Height = 38, FontSize = 13, Padding = new Thickness(10, 0, 10, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.White, BorderBrush = Cor("#8C7E71"), Margin = new Thickness(0, 0, 0, 14)
            };
            body.Children.Add(_txtPasta);

            // All three options start checked, and Instalar reads their state only at the moment
            // the install runs.
            _chkDesktop = new Controls.CheckBox { Content = "Criar atalho na Área de Trabalho (Evledor PDV)", IsChecked = true, FontSize = 13, Foreground = Cor("#1E1813"), Margin = new Thickness(0, 4, 0, 4) };
            _chkIniciar = new Controls.CheckBox { Content = "Adicionar ao Menu Iniciar do Windows", IsChecked = true, FontSize = 13, Foreground = Cor("#1E1813"), Margin = new Thickness(0, 4, 0, 4) };
            _chkAbrir = new Controls.CheckBox { Content = "Abrir o Evledor PDV automaticamente ao concluir", IsChecked = true, FontSize = 13, Foreground = Cor("#1E1813"), Margin = new Thickness(0, 4, 0, 16) };
            body.Children.Add(_chkDesktop);
            body.Children.Add(_chkIniciar);
            body.Children.Add(_chkAbrir);

            // The 0–100 range matches the fixed values Instalar sets: 35 after stopping processes,
            // 70 after copying the executable, 100 on success, and 0 on failure.
            _barra = new Controls.ProgressBar { Height = 10, Minimum = 0, Maximum = 100, Foreground = Cor("#A8441F"), Background = Cor("#E5DDD4"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 8) };
            _txtStatus = new Controls.TextBlock { Text = "Pronto para instalar o Evledor PDV neste computador.", FontSize = 12, Foreground = Cor("#62574D"), Margin = new Thickness(0, 0, 0, 18) };
            body.Children.Add(_barra);
            body.Children.Add(_txtStatus);

            var footer = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsCancel lets Esc close the window without installing, just as IsDefault on the
            // install button lets Enter start it.
            var btnCancelar = new Controls.Button { Content = "Cancelar", Style = (Style)Resources["BtnSec"], IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
            btnCancelar.Click += delegate { Close(); };
            _btnInstalar = new Controls.Button { Content = "Instalar Evledor PDV", Style = (Style)Resources["BtnPrimario"], IsDefault = true };
            _btnInstalar.Click += delegate { Instalar(); };
            footer.Children.Add(btnCancelar);
            footer.Children.Add(_btnInstalar);
            body.Children.Add(footer);

            root.Children.Add(body);
            Content = root;
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a brush; an invalid string makes the converter throw.
        /// Freezing makes the brush immutable, so it can be shared and skips change tracking.
        /// </summary>
        private static SolidColorBrush Cor(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        private void Instalar()
        {
            // The button is disabled first so a second click cannot start an overlapping run. It
            // is re-enabled only in the catch, since success closes the window.
            _btnInstalar.IsEnabled = false;
            try
            {
                // After trimming, an empty or whitespace-only entry becomes an exception and goes
                // through the same failure path as any other error.
                string pasta = _txtPasta.Text.Trim();
                if (string.IsNullOrWhiteSpace(pasta)) throw new Exception("Informe uma pasta válida.");
                // CreateDirectory does nothing if the folder already exists, so installing over an
                // earlier install is allowed.
                Directory.CreateDirectory(pasta);

                // Every process named RalnoLix for any folder is stopped, not only one from this
                // install folder. Kill or wait failures are swallowed, so a process that outlives
                // the 2 second wait only shows up later as a file-in-use error on the copy.
                foreach (var proc in Process.GetProcessesByName("RalnoLix"))
                {
                    try { proc.Kill(); proc.WaitForExit(2000); } catch { }
                }

                _barra.Value = 35;
                _txtStatus.Text = "Extraindo aplicativo nativo RalnoLix.exe...";

                // File.Create truncates any existing executable at this path, so a reinstall
                // overwrites the previous copy.
                string exeDestino = Path.Combine(pasta, "RalnoLix.exe");
                // The name must match the embedded resource's manifest name exactly; when it does
                // not, the call returns null, which the next check turns into an error.
                using (var stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalnoLix.exe"))
                {
                    if (stm == null) throw new Exception("Pacote interno RalnoLix.exe não encontrado.");
                    using (var fs = File.Create(exeDestino))
                        stm.CopyTo(fs);
                }

                _barra.Value = 70;
                _txtStatus.Text = "Registrando aplicativo e criando atalhos...";

                string batDesinstalar = Path.Combine(pasta, "Desinstalar.bat");
                string atalhoDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Evledor PDV.lnk");
                string atalhoStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Evledor PDV.lnk");

                // The batch stops the app and deletes both shortcut paths whether or not they were
                // created; a missing file is silenced by the redirects. It also removes the same
                // registry key written below. The folder removal runs in a detached cmd after a
                // one-second wait, giving the batch, which lives inside that folder, time to exit.
                // The file is written in the OEM code page that cmd uses to read batch files, so
                // accented characters in paths survive.
                File.WriteAllText(batDesinstalar,
                    "@echo off\r\n" +
                    "taskkill /IM RalnoLix.exe /F >nul 2>&1\r\n" +
                    "del /Q \"" + atalhoDesktop + "\" >nul 2>&1\r\n" +
                    "del /Q \"" + atalhoStart + "\" >nul 2>&1\r\n" +
                    "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\RalnoLix\" /f >nul 2>&1\r\n" +
                    "start /b \"\" cmd /c \"timeout /t 1 >nul & rmdir /s /q \"" + pasta + "\"\"\r\n",
                    System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

                // CreateSubKey opens the key if it exists or creates it, so a reinstall overwrites
                // the values. Writing under HKCU keeps the entry per-user.
                using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalnoLix"))
                {
                    if (chave != null)
                    {
                        chave.SetValue("DisplayName", "Evledor PDV");
                        chave.SetValue("DisplayVersion", Versao);
                        chave.SetValue("Publisher", "Evledor Company");
                        chave.SetValue("InstallLocation", pasta);
                        chave.SetValue("DisplayIcon", exeDestino);
                        // The path is quoted so a folder containing spaces still runs as a single
                        // command.
                        chave.SetValue("UninstallString", "\"" + batDesinstalar + "\"");
                        // These two flags tell Windows to offer only removal for this entry, with
                        // no modify or repair option.
                        chave.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        chave.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }

                // IsChecked is a nullable bool, and comparing it to true treats an indeterminate
                // state as unchecked.
                if (_chkDesktop.IsChecked == true)
                    CriarAtalho(atalhoDesktop, exeDestino, pasta);
                if (_chkIniciar.IsChecked == true)
                    CriarAtalho(atalhoStart, exeDestino, pasta);

                _barra.Value = 100;
                _txtStatus.Text = "Evledor PDV instalado com sucesso!";

                if (_chkAbrir.IsChecked == true)
                {
                    // Shell execution starts the copied executable with the install folder as its
                    // working directory, matching the shortcuts.
                    var psi = new ProcessStartInfo { FileName = exeDestino, WorkingDirectory = pasta, UseShellExecute = true };
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show(this, "Evledor PDV instalado com sucesso!", "Instalação concluída", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Closing the only window ends the installer whether the app was launched or the
                // message was shown.
                Close();
            }
            catch (Exception ex)
            {
                // Only the UI is reset here; a copied executable, batch file or registry entry
                // created before the failure stays on disk.
                _btnInstalar.IsEnabled = true;
                _barra.Value = 0;
                _txtStatus.Text = "Falha: " + ex.Message;
                MessageBox.Show(this, "Não foi possível instalar:\n\n" + ex.Message, "Instalador Evledor PDV", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The COM object is reached through dynamic, so no interop reference is needed. If the
        /// ProgID is not registered, the method returns silently and no shortcut is created.
        /// </summary>
        private static void CriarAtalho(string caminhoLnk, string destinoExe, string pastaTrabalho)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic wsh = Activator.CreateInstance(t);
            dynamic atalho = wsh.CreateShortcut(caminhoLnk);
            atalho.TargetPath = destinoExe;
            atalho.WorkingDirectory = pastaTrabalho;
            // The ",0" suffix selects the first icon resource inside the executable.
            atalho.IconLocation = destinoExe + ",0";
            atalho.Description = "Evledor PDV - Frente de Caixa";
            // Nothing is written to disk until Save; before that, the shortcut exists only as the
            // in-memory COM object.
            atalho.Save();
        }
    }
}
