/*
 * Keeps one instance running, loads the settings and joins three sources of focus news into one
 * decision: focus events from MonitorFoco, a 400 ms timer that polls the text caret, and a
 * low-level mouse hook that reacts to each left-button release. Every source ends on the
 * dispatcher thread. There, Decidir turns the focused field into open, numeric open, close or
 * check-the-caret, and Aplicar carries that out through Mostrar or a delayed hide. Accessibility
 * queries run on worker tasks, and their results are posted back, so focoChave, focoDesde,
 * ocultoManual and ultimoFocoHwnd are read and written on the dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TecladoSollabex;

public partial class App : Application
{
    private Mutex instanciaUnica;
    private Configuracao cfg;
    private Processador proc;
    private JanelaTeclado janela;
    private MonitorFoco monitor;
    private System.Windows.Forms.NotifyIcon icone;
    private DispatcherTimer timerOcultar;
    private DispatcherTimer timerCursor;

    // Oculto pelo botão de teclado: o foco ainda está no campo, então não
    // reabre sozinho. Abre de novo quando o foco sair e voltar.
    private bool ocultoManual;
    /// <summary>
    /// Caret window captured when the user hid the keyboard; VerificarCursor compares against it so
    /// that same window cannot reopen the keyboard by polling.
    /// </summary>
    private IntPtr focoOcultoManual;

    // Última janela vista com o ponto de inserção, para não reavaliar à toa.
    private IntPtr ultimoFocoHwnd;
    /// <summary>
    /// Set while a background AvaliarFocoAtual started by VerificarFocoPorJanela is running, so a
    /// later 400 ms tick does not start a second one; it is cleared back on the dispatcher.
    /// </summary>
    private bool avaliandoFoco;

    // Qual campo tem o foco e desde quando. Alguns sistemas abrem pelo segundo
    // disparo do campo, não pelo primeiro.
    private string focoChave;
    /// <summary>
    /// UTC time at which focoChave last changed; it stays MinValue until a field with a key is
    /// first seen.
    /// </summary>
    private DateTime focoDesde = DateTime.MinValue;
    /// <summary>
    /// ConferirCursor means the field gave no verdict of its own, and Aplicar lets the text caret
    /// decide after a short delay.
    /// </summary>
    enum Decisao { Abrir, AbrirNumerico, Fechar, ConferirCursor }

    // Tempo mínimo, desde que o campo recebeu o foco, para um novo toque valer
    // como segunda leitura. Também é a espera antes de ocultar.
    private const double MsPrimeiroToque = 350;

    /// <summary>
    /// Own process id, used to ignore a caret or focus that belongs to the keyboard's own window.
    /// </summary>
    private readonly int meuPid = Process.GetCurrentProcess().Id;
    private IntPtr gancho;
    /// <summary>
    /// Kept in a field for the life of the app because the native hook holds only a function
    /// pointer; a collected delegate would fail on the next mouse event.
    /// </summary>
    private Nativo.LowLevelMouseProc procGancho;

    /// <summary>
    /// A static constructor runs before the first App instance, so the switch is set before WPF
    /// reads it.
    /// </summary>
    static App()
    {
        // Desliga o suporte a caneta e toque do WPF.
        AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.DisableStylusAndTouchSupport", true);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The Global prefix makes the name visible across all sessions; novo is false when the
        // mutex already exists, and this copy exits at once.
        instanciaUnica = new Mutex(true, "Global\\TecladoSollabex", out bool novo);
        if (!novo) { Shutdown(); return; }

        // Uma falha na interface não pode tirar o teclado do ar.
        DispatcherUnhandledException += (s, a) =>
        {
            Registro.Erro("Interface", a.Exception);
            a.Handled = true;
        };
        // Non-UI exceptions still end the process, so this handler only logs and frees the
        // reserved screen strip so the desktop does not stay shrunk.
        AppDomain.CurrentDomain.UnhandledException += (s, a) =>
        {
            Registro.Escrever("FATAL " + a.ExceptionObject);
            janela?.LiberarBarra();
        };

        // Logoff or shutdown goes through the same cleanup as the Sair menu item.
        SessionEnding += (s, a) => Encerrar();

        cfg = Configuracao.Carregar();
        proc = new Processador();
        janela = new JanelaTeclado(cfg, proc);

        // Cria a janela agora e deixa pronta para aparecer, em vez de criar na
        // primeira vez que for mostrada.
        _ = new System.Windows.Interop.WindowInteropHelper(janela).EnsureHandle();
        janela.PedidoOcultar += OcultarManual;
        janela.PedidoMostrar += MostrarPeloMenu;

        timerOcultar = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MsPrimeiroToque) };
        // One-shot: the tick stops itself, so each AgendarOcultar restart gives a full 350 ms
        // during which Mostrar can still cancel the hide.
        timerOcultar.Tick += (s, a) => { timerOcultar.Stop(); janela.Ocultar(); };

        timerCursor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timerCursor.Tick += (s, a) => AoTimer();
        timerCursor.Start();

        monitor = new MonitorFoco();
        // The handler is posted to the dispatcher whatever thread raises the event, so decisions
        // run in arrival order on one thread.
        monitor.FocoMudou += info => Dispatcher.BeginInvoke(new Action(() => AoMudarFoco(info)));
        monitor.Iniciar();

        CriarIcone();
        InstalarGancho();
        Registro.Escrever($"Teclado iniciado - perfil {cfg.Perfil}, {cfg.Regras.Count} regra(s)");
    }

    // Decide o que fazer com um campo de texto, pela regra dos sistemas.
    private Decisao Decidir(InfoFoco info, bool porToque, DateTime quando)
    {
        // Sem informação do campo: confere pelo cursor de texto, se permitido.
        if (info == null)
        {
            // With no field information no rule can match, so only the caret check is left, and it
            // needs both settings to allow it.
            if (cfg.SomenteRegras || !cfg.DetectarPorCursor) return Decisao.Fechar;
            return Decisao.ConferirCursor;
        }

        // Ignored or unpermitted processes close before any rule is consulted; an empty process
        // name passes ProcessoAceito.
        if (!cfg.ProcessoAceito(info.Processo)) return Decisao.Fechar;

        // The first matching rule wins, and its name is written back into info.
        Regra r = cfg.RegraPara(info);
        if (r != null)
        {
            info.RegraNome = r.Nome;
            Decisao d = r.Numerico ? Decisao.AbrirNumerico : Decisao.Abrir;
            if (!r.AbrirNoSegundoToque) return d;

            // Esse sistema abre só num novo toque no mesmo campo, depois que o
            // foco já estava nele.
            bool segundaLeitura = porToque && info.Chave != null && info.Chave == focoChave
                && (quando - focoDesde).TotalMilliseconds > MsPrimeiroToque;
            // Example: focus reaches field K at t=0 and RegistrarFoco sets focoDesde. A tap on K
            // at 200 ms fails 200 > 350 and closes, while a tap at 600 ms opens. Focus events pass
            // porToque false, so they never open such a field.
            return segundaLeitura ? d : Decisao.Fechar;
        }

        // Só por regra: campo sem regra fecha.
        if (cfg.SomenteRegras) return Decisao.Fechar;

        // Without a rule, a field reported as editable opens the full layout.
        if (info.Editavel) return Decisao.Abrir;

        return cfg.DetectarPorCursor ? Decisao.ConferirCursor : Decisao.Fechar;
    }

    private void AoMudarFoco(InfoFoco info)
    {
        // Recorded even when automatic opening is off, so the second-tap clock is right if the
        // option is switched back on.
        RegistrarFoco(info);
        if (!cfg.AberturaAutomatica) return;
        // The MinValue time is never read because porToque is false; podeFechar true lets a focus
        // move hide the keyboard.
        Aplicar(Decidir(info, false, DateTime.MinValue), info, podeFechar: true);
    }

    private void RegistrarFoco(InfoFoco info)
    {
        // The same key again keeps the original focoDesde, so repeated events from one field do
        // not restart the second-tap clock; fields without a key are not tracked.
        if (info == null || info.Chave == null || info.Chave == focoChave) return;
        focoChave = info.Chave;
        focoDesde = DateTime.UtcNow;
    }

    private void Aplicar(Decisao d, InfoFoco info, bool podeFechar)
    {
        switch (d)
        {
            case Decisao.Abrir:
            case Decisao.AbrirNumerico:
                // Any open clears the manual-hide flag.
                ocultoManual = false;
                Mostrar(info, d == Decisao.AbrirNumerico);
                break;
            case Decisao.Fechar:
                // Tap-driven calls pass false, so a tap never schedules a hide; only focus changes
                // do.
                if (podeFechar) AgendarOcultar();
                break;
            case Decisao.ConferirCursor:
                // O foco ainda não se refletiu no "ponto de inserção" de quem
                // está aberto neste instante. Confere um pouco depois.
                Atrasar(150, () =>
                {
                    // The caret is read when the delay ends, not when the decision was made.
                    if (CursorEmOutroPrograma(out _, out string processo)
                        && cfg.ProcessoAceito(processo))
                    {
                        ocultoManual = false;
                        // info is null in the no-information case, so a bare InfoFoco carrying
                        // only the process name becomes the target.
                        Mostrar(info ?? new InfoFoco { Processo = processo }, somenteNumerico: false);
                    }
                    else if (podeFechar) AgendarOcultar();
                });
                break;
        }
    }

    private void Mostrar(InfoFoco info, bool somenteNumerico)
    {
        // Cancels a pending hide, so focus that leaves and comes back within 350 ms leaves the
        // keyboard up.
        timerOcultar.Stop();
        janela.DefinirAlvo(info);
        janela.DefinirModo(somenteNumerico);
        janela.Mostrar();
    }

    private void AgendarOcultar()
    {
        // Nothing is scheduled when the keyboard is already hidden; Stop then Start restarts the
        // full interval instead of keeping the older deadline.
        if (!cfg.OcultarAutomaticamente || !janela.IsVisible) return;
        timerOcultar.Stop();
        timerOcultar.Start();
    }

    // Chamado pelo botão de teclado na barra.
    private void OcultarManual()
    {
        timerOcultar.Stop();
        janela.Ocultar();
        ocultoManual = true;
        // The window that had the caret at hide time; VerificarCursor skips it until the caret
        // moves to another window.
        Nativo.CursorDeTextoAtivo(out focoOcultoManual, out _);
    }

    private void AoTimer()
    {
        if (!cfg.AberturaAutomatica) return;

        // Com regras, uma troca da janela com o ponto de inserção vale como
        // mudança de foco, mesmo sem evento.
        if (cfg.Regras.Count > 0) VerificarFocoPorJanela();

        // Caret polling is skipped entirely in rules-only mode.
        if (!cfg.SomenteRegras) VerificarCursor();
    }

    // Reavalia o que entrou em foco quando a janela muda, mesmo que o evento de
    // foco não tenha chegado até o teclado.
    private void VerificarFocoPorJanela()
    {
        if (avaliandoFoco) return;
        Nativo.CursorDeTextoAtivo(out IntPtr hwnd, out int pid);
        // Zero, own-process and unchanged windows are skipped, so the background query runs once
        // per window switch rather than every 400 ms.
        if (hwnd == IntPtr.Zero || pid == meuPid || hwnd == ultimoFocoHwnd) return;

        ultimoFocoHwnd = hwnd;
        avaliandoFoco = true;
        // If the task faulted, reading t.Result throws inside the posted action, where the
        // dispatcher handler logs it; avaliandoFoco has already been reset by then.
        System.Threading.Tasks.Task.Run(() => monitor.AvaliarFocoAtual())
            .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                avaliandoFoco = false;
                if (t.Result != null) AoMudarFoco(t.Result);
            })));
    }

    private void VerificarCursor()
    {
        // Polling acts only while the keyboard is hidden, so a visible keyboard is not retargeted
        // by it.
        if (!cfg.DetectarPorCursor || janela.IsVisible) return;
        if (!CursorEmOutroPrograma(out IntPtr foco, out string processo)) return;
        if (!cfg.ProcessoAceito(processo)) return;

        // Campo que o usuário fechou de propósito: só volta a aparecer quando o
        // foco de fato mudar para outro campo.
        if (ocultoManual && foco == focoOcultoManual) return;
        // Reached only when there was no manual hide or the caret is in another window, so the
        // flag can be dropped.
        ocultoManual = false;

        Mostrar(new InfoFoco { Processo = processo }, somenteNumerico: false);
    }

    private bool CursorEmOutroPrograma(out IntPtr foco, out string processo)
    {
        processo = null;
        // A pid of 0 and the keyboard's own pid both count as no caret in another program.
        if (!Nativo.CursorDeTextoAtivo(out foco, out int pid) || pid == 0 || pid == meuPid) return false;
        processo = monitor.NomeProcesso(pid);
        return true;
    }

    private void Atrasar(int ms, Action acao)
    {
        // A fresh one-shot timer per call, so several delays can be pending at once and each fires
        // once.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (s, e) => { t.Stop(); acao(); };
        t.Start();
    }

    // Detecta um toque (botão esquerdo solto) e, logo depois, avalia o campo
    // que ficou com o foco.
    private void InstalarGancho()
    {
        procGancho = AoMouse;
        // Thread id 0 makes the hook global for the desktop; on failure the app still runs on
        // focus events and polling.
        gancho = Nativo.SetWindowsHookEx(Nativo.WH_MOUSE_LL, procGancho, Nativo.GetModuleHandle(null), 0);
        if (gancho == IntPtr.Zero)
            Registro.Escrever("Aviso: não foi possível instalar o detector de toque");
    }

    private IntPtr AoMouse(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // 0x0202 = WM_LBUTTONUP
        if (nCode >= 0 && wParam.ToInt64() == 0x0202)
        {
            // The release time is taken here, before the queued delay and worker query, so Decidir
            // measures the tap from when it really happened.
            DateTime quando = DateTime.UtcNow;
            // Não pode consultar a interface de acessibilidade aqui: o próprio
            // Windows espera este gancho responder a cada clique.
            Dispatcher.BeginInvoke(new Action(() => AoToque(quando)));
        }
        // Always chained so other hooks and the target program still receive the click.
        return Nativo.CallNextHookEx(gancho, nCode, wParam, lParam);
    }

    private void AoToque(DateTime quando)
    {
        if (janela.IsVisible || !cfg.AberturaAutomatica) return;
        // Espera o campo receber o foco antes de consultar.
        Atrasar(150, () =>
        {
            // Checked again after the delay, since a focus event may have opened the keyboard
            // meanwhile.
            if (janela.IsVisible) return;
            System.Threading.Tasks.Task.Run(() => monitor.AvaliarFocoAtual())
                .ContinueWith(t =>
                {
                    InfoFoco info = t.Result;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // And checked once more after the worker query returns.
                        if (janela.IsVisible) return;
                        // Decided before RegistrarFoco, so a tap that moves focus to a new field
                        // still sees the old focoChave and does not count as a second tap.
                        Aplicar(Decidir(info, porToque: true, quando), info, podeFechar: false);
                        RegistrarFoco(info);
                    }));
                });
        });
    }

    private void CriarIcone()
    {
        icone = new System.Windows.Forms.NotifyIcon { Text = $"Teclado Sollabex - perfil {cfg.Perfil}" };
        try
        {
            // A missing resource or an unreadable icon leaves Icon null, and the system
            // application icon is used below.
            var recurso = GetResourceStream(new Uri("pack://application:,,,/Assets/icone.ico"));
            if (recurso != null) icone.Icon = new System.Drawing.Icon(recurso.Stream);
        }
        catch (Exception e) { Registro.Erro("Carregando ícone", e); }
        if (icone.Icon == null) icone.Icon = System.Drawing.SystemIcons.Application;

        System.Windows.Forms.ContextMenuStrip menu = new();
        menu.Items.Add("Mostrar teclado", null, (s, e) => MostrarPeloMenu());
        var itemAuto = new System.Windows.Forms.ToolStripMenuItem("Abrir automaticamente")
        {
            Checked = cfg.AberturaAutomatica,
            CheckOnClick = true
        };
        // Saved at once, so the choice survives a restart.
        itemAuto.CheckedChanged += (s, e) => { cfg.AberturaAutomatica = itemAuto.Checked; cfg.Salvar(); };
        menu.Items.Add(itemAuto);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Sair", null, (s, e) => Encerrar());
        icone.ContextMenuStrip = menu;
        icone.DoubleClick += (s, e) => MostrarPeloMenu();
        icone.Visible = true;
    }

    private void MostrarPeloMenu()
    {
        ocultoManual = false;
        // Opened from the tray, the keyboard gets an empty InfoFoco as its target.
        Mostrar(new InfoFoco(), somenteNumerico: false);
    }

    private void Encerrar()
    {
        try
        {
            timerCursor?.Stop();
            if (gancho != IntPtr.Zero) Nativo.UnhookWindowsHookEx(gancho);
            // Zeroed so OnExit does not unhook a second time.
            gancho = IntPtr.Zero;
            monitor?.Dispose();
            if (icone != null) { icone.Visible = false; icone.Dispose(); icone = null; }
            // Solta a área reservada antes de fechar, para a área de trabalho
            // voltar ao normal.
            janela?.LiberarBarra();
            janela?.Close();
        }
        catch (Exception e) { Registro.Erro("Encerrando", e); }
        // Runs even when a cleanup step threw.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Solta a área reservada sempre que o Windows mandar fechar, por qualquer caminho.
        janela?.LiberarBarra();
        if (gancho != IntPtr.Zero) Nativo.UnhookWindowsHookEx(gancho);
        // ReleaseMutex throws when this thread does not own the mutex, as in a second copy that
        // exited at once; that exception is ignored.
        try { instanciaUnica?.ReleaseMutex(); } catch { }
        base.OnExit(e);
    }
}
