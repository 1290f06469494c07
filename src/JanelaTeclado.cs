/*
 * Builds the key buttons from Layout's rows and sends each click through Processador, whose
 * resulting actions go to EnvioTeclas. Whenever Processador raises Mudou, every key's labels and
 * colours are repainted. The native window is restyled so it never activates, and a message hook
 * refuses mouse activation and tablet gestures and re-docks the bar through BarraAncorada on its
 * messages and on display or DPI changes. Mostrar, Ocultar and DefinirModo are the public entry
 * points. The teclas list is filled once by Construir and then read by both Atualizar and
 * AjustarFontes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

namespace TecladoSollabex
{
    public partial class JanelaTeclado : Window
    {
        /// <summary>
        /// Win32 extended styles, message ids and SetWindowPos flags used by OnSourceInitialized,
        /// ProcessarMensagem, Posicionar and Mostrar.
        /// </summary>
        private const long WS_EX_NOACTIVATE = 0x08000000L;
        private const long WS_EX_TOOLWINDOW = 0x00000080L;
        private const long WS_EX_TOPMOST = 0x00000008L;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;
        private const int WM_TABLET_QUERYSYSTEMGESTURESTATUS = 0x02CC;
        private const int TABLET_DISABLE_GESTURES = 0x00010019;
        private const int WM_DISPLAYCHANGE = 0x007E;
        private const int WM_DPICHANGED = 0x02E0;
        private const int SM_CYSCREEN = 1;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const int WM_HOTKEY = 0x0312;
        private const int ID_ATALHO = 1;
        private const uint MOD_WIN = 0x0008;
        private const uint MOD_NOREPEAT = 0x4000;
        private const uint VK_O = 0x4F;

        private readonly Configuracao cfg;
        private readonly Processador proc;
        private readonly BarraAncorada barra = new BarraAncorada();
        private IntPtr hwnd;
        /// <summary>
        /// Set only while Posicionar runs, so a nested call made during that time returns at once
        /// instead of docking twice.
        /// </summary>
        private bool posicionando;
        /// <summary>
        /// True when only the number pad is shown; it is changed only by DefinirModo and is read by
        /// AplicarNumerico and AjustarFontes.
        /// </summary>
        private bool modoNumerico;

        /// <summary>
        /// Ties one Tecla to the controls built for it. Rotulo is the centred main label, Sub is
        /// the small top-left label, and Numerico is passed back to Processador with the key.
        /// </summary>
        private class TeclaUI
        {
            public Tecla T;
            public bool Numerico;
            public ButtonBase Botao;
            public TextBlock Rotulo;
            public TextBlock Sub;
        }
        private readonly List<TeclaUI> teclas = new List<TeclaUI>();

        private Brush fundoTecla, bordaTecla, textoTecla;
        private Brush fundoFunc, bordaFunc, textoFunc;
        private Brush fundoEnter, textoEnter;
        private Brush fundoAtivo, textoAtivo, bordaAtiva;
        private Brush textoSecundario;

        /// <summary>
        /// Raised by the close button; the window does not hide itself, so the subscriber decides
        /// what hiding means.
        /// </summary>
        public event Action PedidoOcultar;
        /// <summary>
        /// Raised by Win+O while the bar is hidden.
        /// </summary>
        public event Action PedidoMostrar;

        /// <summary>
        /// The closing Atualizar paints the initial state, because Mudou only fires on later
        /// changes. It needs the brushes from PrepararCores and the key list from Construir, so it
        /// has to run after both.
        /// </summary>
        public JanelaTeclado(Configuracao cfg, Processador proc)
        {
            this.cfg = cfg;
            this.proc = proc;
            InitializeComponent();
            PrepararCores();
            Construir();
            AplicarNumerico();
            proc.Mudou += Atualizar;
            Corpo.SizeChanged += (s, e) => AjustarFontes();
            Atualizar();
        }

        /// <summary>
        /// Throws on text that ColorConverter cannot parse; PrepararCores relies on this to fall
        /// back to a fixed accent.
        /// </summary>
        private static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);

        private static SolidColorBrush Pincel(Color c)
        {
            var p = new SolidColorBrush(c);
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Linear blend per channel, where t 0 gives a and t 1 gives b. For example, R 200 toward
        /// 20 at t 0.72 gives 200 − 180 × 0.72 = 70.4, which rounds to 70. Alpha is not carried, so
        /// the result is always opaque.
        /// </summary>
        private static Color Misturar(Color a, Color b, double t) => Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));

        /// <summary>
        /// sRGB relative luminance: each channel is linearised and then weighted, so white gives
        /// 1.0 and black gives 0.
        /// </summary>
        private static double Luminancia(Color c)
        {
            double L(byte v)
            {
                double x = v / 255.0;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
        }

        /// <summary>
        /// Every highlight brush comes from the configured accent colour. Text on the Enter key
        /// turns dark when the accent's luminance is above 0.45. Below 0.40, the active-key text is
        /// pulled 45% toward white so it stays readable on the dark tint. All brushes are frozen.
        /// </summary>
        private void PrepararCores()
        {
            Color destaque;
            try { destaque = Hex(cfg.CorDestaque); }
            catch { destaque = Hex("#1666BE"); }
            Color fundo = Hex("#15171A");
            double lum = Luminancia(destaque);

            fundoTecla = Pincel(Hex("#2B2F35"));
            bordaTecla = Pincel(Hex("#363B42"));
            textoTecla = Pincel(Hex("#F2EFE8"));
            fundoFunc = Pincel(Hex("#1F2226"));
            bordaFunc = Pincel(Hex("#2D3137"));
            textoFunc = Pincel(Hex("#C9C4B8"));
            fundoEnter = Pincel(destaque);
            textoEnter = Pincel(lum > 0.45 ? Hex("#1A1A1A") : Colors.White);
            // The active fill sits 72% of the way from the accent to the window background, which
            // makes it a dim tint of the accent.
            fundoAtivo = Pincel(Misturar(destaque, fundo, 0.72));
            textoAtivo = Pincel(lum < 0.40 ? Misturar(destaque, Colors.White, 0.45) : destaque);
            bordaAtiva = Pincel(destaque);
            textoSecundario = Pincel(Hex("#9A958A"));

            // The status text uses the same colour as an active key.
            TextoStatus.Foreground = textoAtivo;
        }

        /// <summary>
        /// Each main row gets its own inner grid so that each row can carry its own star-weighted
        /// columns. The number pad uses a fixed 4 × 5 grid, and each key is placed by its Coluna,
        /// Linha and spans.
        /// </summary>
        private void Construir()
        {
            PreencherFileira(GradeFuncoes, Layout.Funcoes());

            var principal = Layout.Principal();
            for (int i = 0; i < principal.Count; i++)
            {
                GradePrincipal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                var grade = new Grid();
                Grid.SetRow(grade, i);
                GradePrincipal.Children.Add(grade);
                PreencherFileira(grade, principal[i]);
            }

            for (int c = 0; c < 4; c++)
                GradeNumerica.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < 5; r++)
                GradeNumerica.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            foreach (var t in Layout.Numerico())
            {
                var b = CriarBotao(t, true);
                Grid.SetColumn(b, t.Coluna);
                Grid.SetRow(b, t.Linha);
                Grid.SetColumnSpan(b, t.ColSpan);
                Grid.SetRowSpan(b, t.RowSpan);
                GradeNumerica.Children.Add(b);
            }
        }

        /// <summary>
        /// Column i takes the key's Peso as a star width, so in the same row a key with Peso 2 is
        /// twice as wide as one with Peso 1.
        /// </summary>
        private void PreencherFileira(Grid grade, List<Tecla> fileira)
        {
            for (int i = 0; i < fileira.Count; i++)
            {
                var t = fileira[i];
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(t.Peso, GridUnitType.Star) });
                var b = CriarBotao(t, false);
                Grid.SetColumn(b, i);
                grade.Children.Add(b);
            }
        }

        /// <summary>
        /// A repeating key is a RepeatButton: it first repeats after 400 ms and then every 55 ms
        /// while held. The label grid does not take hit tests, so presses always land on the
        /// button.
        /// </summary>
        private ButtonBase CriarBotao(Tecla t, bool numerico)
        {
            ButtonBase b;
            if (t.Repetir)
                b = new RepeatButton { Delay = 400, Interval = 55 };
            else
                b = new Button();
            b.Style = (Style)FindResource("EstiloTecla");

            var sub = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(9, 4, 0, 0),
                FontWeight = FontWeights.Medium,
                IsHitTestVisible = false
            };
            var rotulo = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Medium,
                IsHitTestVisible = false
            };
            var grade = new Grid { IsHitTestVisible = false };
            grade.Children.Add(sub);
            grade.Children.Add(rotulo);
            b.Content = grade;

            // The lambda captures this key's t and numerico, so each button always reports its own
            // key.
            b.Click += (s, e) => Pressionar(t, numerico);

            teclas.Add(new TeclaUI { T = t, Numerico = numerico, Botao = b, Rotulo = rotulo, Sub = sub });
            return b;
        }

        /// <summary>
        /// Processador turns the press into a list of actions, and an empty list sends nothing. Any
        /// exception is logged rather than thrown, so one failed send leaves the click handler and
        /// later keys working.
        /// </summary>
        private void Pressionar(Tecla t, bool numerico)
        {
            try
            {
                var acoes = proc.Pressionar(t, numerico);
                if (acoes.Count > 0)
                    EnvioTeclas.Enviar(acoes);
            }
            catch (Exception ex)
            {
                Registro.Erro("Enviando tecla " + t.Base, ex);
            }
        }

        /// <summary>
        /// When not active, these key types get the dimmer function-key palette in Atualizar.
        /// </summary>
        private static bool EhFuncional(Tecla t) =>
            t.Tipo == TipoTecla.Backspace || t.Tipo == TipoTecla.Tab ||
            t.Tipo == TipoTecla.Espaco || t.Tipo == TipoTecla.CapsLock ||
            t.Tipo == TipoTecla.Shift || t.Tipo == TipoTecla.Ctrl ||
            t.Tipo == TipoTecla.Alt || t.Tipo == TipoTecla.Fn;

        /// <summary>
        /// Order of precedence is Enter first, then active state, then the function palette, so the
        /// Enter key never shows the active look. A null secondary label collapses Sub so it takes
        /// no space.
        /// </summary>
        private void Atualizar()
        {
            foreach (var tecla in teclas)
            {
                tecla.Rotulo.Text = proc.Rotulo(tecla.T, tecla.Numerico);

                string sub = proc.Secundario(tecla.T, tecla.Numerico);
                tecla.Sub.Text = sub ?? "";
                tecla.Sub.Visibility = sub == null ? Visibility.Collapsed : Visibility.Visible;
                tecla.Sub.Foreground = textoSecundario;

                Brush fundo = fundoTecla, borda = bordaTecla, texto = textoTecla;
                FontWeight peso = FontWeights.Medium;
                if (tecla.T.Tipo == TipoTecla.Enter)
                {
                    fundo = fundoEnter; borda = fundoEnter; texto = textoEnter; peso = FontWeights.Bold;
                }
                else if (proc.Ativa(tecla.T))
                {
                    fundo = fundoAtivo; borda = bordaAtiva; texto = textoAtivo; peso = FontWeights.Bold;
                }
                else if (EhFuncional(tecla.T))
                {
                    fundo = fundoFunc; borda = bordaFunc; texto = textoFunc;
                }
                tecla.Botao.Background = fundo;
                tecla.Botao.BorderBrush = borda;
                tecla.Rotulo.Foreground = texto;
                tecla.Rotulo.FontWeight = peso;
            }
            TextoStatus.Text = proc.Status();
        }

        /// <summary>
        /// The base unit is a fifth of the available height: the whole body in number mode,
        /// otherwise the main grid. For example, a main grid 150 px tall gives 30, which makes
        /// character labels 12, other labels max(11, 8.7) = 11 and secondary labels max(9, 6.6) =
        /// 9. The method returns early before the first layout, while heights are still 0.
        /// </summary>
        private void AjustarFontes()
        {
            double altura = modoNumerico
                ? Corpo.ActualHeight / 5.0
                : GradePrincipal.ActualHeight / 5.0;
            if (altura <= 0) return;

            // The pad is 1.6 times the body height wide, but at least 360 and never wider than the
            // body. A 1280 × 200 body gives min(1280, max(360, 320)) = 360.
            if (modoNumerico)
                GradeNumerica.Width = Math.Min(Corpo.ActualWidth, Math.Max(360, Corpo.ActualHeight * 1.6));

            foreach (var tecla in teclas)
            {
                bool pequena = tecla.T.Tipo == TipoTecla.Caractere || tecla.T.Tipo == TipoTecla.Morta;
                tecla.Rotulo.FontSize = Math.Max(11, altura * (pequena ? 0.40 : 0.29));
                tecla.Sub.FontSize = Math.Max(9, altura * 0.22);
            }
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. Font sizes depend on actual sizes, which are
        /// only valid after layout, so AjustarFontes is queued at Loaded priority instead of being
        /// called directly.
        /// </summary>
        public void DefinirModo(bool somenteNumerico)
        {
            if (modoNumerico == somenteNumerico) return;
            modoNumerico = somenteNumerico;
            AplicarNumerico();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)AjustarFontes);
        }

        /// <summary>
        /// In number-only mode every other row and column collapses, so the pad fills the window
        /// and is centred. Otherwise the XAML star weights are restored and the pad column follows
        /// cfg.MostrarNumerico; these widths must match the XAML definitions.
        /// </summary>
        private void AplicarNumerico()
        {
            if (modoNumerico)
            {
                LinhaFuncoes.Height = new GridLength(0);
                GradeFuncoes.Visibility = Visibility.Collapsed;
                ColPrincipal.Width = new GridLength(0);
                GradePrincipal.Visibility = Visibility.Collapsed;
                ColEspaco.Width = new GridLength(0);
                ColNumerico.Width = new GridLength(1, GridUnitType.Star);
                GradeNumerica.Visibility = Visibility.Visible;
                GradeNumerica.HorizontalAlignment = HorizontalAlignment.Center;
                BotaoNumerico.Visibility = Visibility.Collapsed;
            }
            else
            {
                LinhaFuncoes.Height = new GridLength(0.8, GridUnitType.Star);
                GradeFuncoes.Visibility = Visibility.Visible;
                ColPrincipal.Width = new GridLength(3.7, GridUnitType.Star);
                GradePrincipal.Visibility = Visibility.Visible;
                GradeNumerica.HorizontalAlignment = HorizontalAlignment.Stretch;
                // NaN clears the explicit width that AjustarFontes set, so the pad stretches to
                // its column again.
                GradeNumerica.Width = double.NaN;
                BotaoNumerico.Visibility = Visibility.Visible;
                bool mostrar = cfg.MostrarNumerico;
                ColNumerico.Width = mostrar ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                ColEspaco.Width = new GridLength(mostrar ? 10 : 0);
                GradeNumerica.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
                TextoNumerico.Text = mostrar ? "Ocultar numérico" : "Mostrar numérico";
            }
        }

        /// <summary>
        /// The toggle is saved at once, and it only matters in full mode, since number-only mode
        /// collapses this button.
        /// </summary>
        private void BotaoNumerico_Click(object sender, RoutedEventArgs e)
        {
            cfg.MostrarNumerico = !cfg.MostrarNumerico;
            cfg.Salvar();
            AplicarNumerico();
        }

        private void BotaoOcultar_Click(object sender, RoutedEventArgs e) => PedidoOcultar?.Invoke();

        /// <summary>
        /// A non-blank rule name wins. Otherwise the text is the field name and the process joined
        /// by a dot, or whichever of the two exists, or a generic label; a null info also gets the
        /// generic label.
        /// </summary>
        public void DefinirAlvo(InfoFoco info)
        {
            if (!string.IsNullOrWhiteSpace(info?.RegraNome))
            {
                TextoAlvo.Text = info.RegraNome;
                return;
            }
            string nome = info?.Nome?.Trim();
            string processo = info?.Processo;
            if (string.IsNullOrEmpty(nome))
            {
                TextoAlvo.Text = string.IsNullOrEmpty(processo) ? "campo de texto" : processo;
            }
            else
            {
                TextoAlvo.Text = string.IsNullOrEmpty(processo) ? nome : nome + "  ·  " + processo;
            }
        }

        /// <summary>
        /// The handle exists only from this point, so the styles are set here, before the window is
        /// first shown. NOACTIVATE keeps focus in the target program so sent keys reach it,
        /// TOOLWINDOW keeps the bar out of Alt+Tab, and the hook is attached on the same handle.
        /// The handle lives while the bar is hidden, so Win+O, registered on it, works then too.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            hwnd = new WindowInteropHelper(this).Handle;
            long ex = Nativo.LerEstiloEx(hwnd);
            Nativo.GravarEstiloEx(hwnd, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST);
            HwndSource.FromHwnd(hwnd).AddHook(ProcessarMensagem);
            if (!Nativo.RegisterHotKey(hwnd, ID_ATALHO, MOD_WIN | MOD_NOREPEAT, VK_O))
                Registro.Escrever("Aviso: não foi possível registrar o atalho Win+O");
        }

        /// <summary>
        /// Mouse activation is answered with MA_NOACTIVATE, so clicks still arrive without taking
        /// focus, and the tablet query disables system gestures over the bar. Every message that
        /// BarraAncorada recognises is marked handled, and a wParam of 1 while visible queues a
        /// re-dock. Display and DPI changes also queue one but stay unhandled, so WPF still
        /// processes them. Re-docking is queued at Background priority rather than run inside the
        /// hook.
        /// Win+O asks to hide the bar while it is visible and to show it while hidden.
        /// </summary>
        private IntPtr ProcessarMensagem(IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool tratado)
        {
            if (msg == WM_MOUSEACTIVATE)
            {
                tratado = true;
                return (IntPtr)MA_NOACTIVATE;
            }
            if (msg == WM_TABLET_QUERYSYSTEMGESTURESTATUS)
            {
                tratado = true;
                return (IntPtr)TABLET_DISABLE_GESTURES;
            }
            if (msg == WM_HOTKEY && wParam.ToInt32() == ID_ATALHO)
            {
                if (IsVisible) PedidoOcultar?.Invoke();
                else PedidoMostrar?.Invoke();
                tratado = true;
                return IntPtr.Zero;
            }
            if (barra.EhMensagem(msg))
            {
                if (wParam.ToInt64() == 1 && IsVisible)
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)Posicionar);
                tratado = true;
                return IntPtr.Zero;
            }
            if (msg == WM_DISPLAYCHANGE || msg == WM_DPICHANGED)
            {
                if (IsVisible)
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)Posicionar);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The bar's height is a share of the primary screen height: 1080 × 25 / 100 gives 270 px.
        /// The handle is registered with barra on every call, and the returned rectangle is applied
        /// topmost without activating. A null CobrirBarraTarefas counts as true, and errors are
        /// logged.
        /// </summary>
        private void Posicionar()
        {
            if (posicionando || hwnd == IntPtr.Zero) return;
            posicionando = true;
            try
            {
                int altura = (int)Math.Round(Nativo.GetSystemMetrics(SM_CYSCREEN) * cfg.AlturaPercentual / 100.0);
                barra.Registrar(hwnd);
                Nativo.RECT destino = barra.Posicionar(altura, cfg.CobrirBarraTarefas ?? true);
                Nativo.SetWindowPos(hwnd, Nativo.HWND_TOPMOST,
                    destino.Left, destino.Top, destino.Right - destino.Left, destino.Bottom - destino.Top,
                    SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Registro.Erro("Posicionando teclado", ex);
            }
            finally
            {
                posicionando = false;
            }
        }

        /// <summary>
        /// When already visible, the bar only re-asserts its topmost place. Otherwise it is docked
        /// before Show so the first frame appears in place, and docked again once visible.
        /// </summary>
        public void Mostrar()
        {
            if (IsVisible)
            {
                Nativo.SetWindowPos(hwnd, Nativo.HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
                return;
            }
            Posicionar();
            Show();
            Posicionar();
        }

        /// <summary>
        /// Dead key and modifiers are cleared and repainted before hiding, so a reopened bar shows
        /// no latched key. The reserved screen space is released last.
        /// </summary>
        public void Ocultar()
        {
            if (!IsVisible) return;
            proc.Morta = null;
            proc.Shift = false;
            proc.Ctrl = false;
            proc.Alt = false;
            Atualizar();
            Hide();
            barra.Remover();
        }

        /// <summary>
        /// Errors are swallowed so this can run during shutdown, as OnClosed does.
        /// </summary>
        public void LiberarBarra()
        {
            try { barra.Remover(); } catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            LiberarBarra();
            base.OnClosed(e);
        }
    }
}
