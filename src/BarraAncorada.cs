/*
 * Registers the keyboard window with the shell as a bottom-edge application desktop toolbar
 * through SHAppBarMessage, so the work area of other windows ends above it. Registrar must run
 * once with the window handle before Posicionar reserves anything; until then Posicionar only
 * computes the rectangle. Posicionar proposes a strip, lets the shell adjust it with QUERYPOS,
 * sets the top edge and commits with SETPOS, then returns the rectangle the window should occupy.
 * Remover unregisters.
 */
using System;
using System.Runtime.InteropServices;

namespace TecladoSollabex;

// Liga a janela à barra de tarefas do Windows (AppBar) para que maximizar outra
// janela trate o teclado como área reservada e pare antes dele.
class BarraAncorada
{
    // Valores de Shellapi.h.
    private const uint ABM_NEW = 0;
    private const uint ABM_REMOVE = 1;
    private const uint ABM_QUERYPOS = 2;
    private const uint ABM_SETPOS = 3;
    private const uint ABE_BOTTOM = 3;

    private IntPtr hwnd;
    public bool Registrada { get; private set; }
    private uint mensagemRetorno;

    /// <summary>
    /// Every message needs the struct size and the window handle; the other fields start zeroed.
    /// </summary>
    private Nativo.APPBARDATA Nova()
    {
        return new Nativo.APPBARDATA
        {
            cbSize = Marshal.SizeOf<Nativo.APPBARDATA>(),
            hWnd = hwnd
        };
    }

    public void Registrar(IntPtr janela)
    {
        if (Registrada) return;
        hwnd = janela;
        // The id is requested only once and reused when the bar is registered again.
        if (mensagemRetorno == 0) mensagemRetorno = Nativo.RegisterWindowMessage("SollabexTecladoAppBar");
        var abd = Nova();
        abd.uCallbackMessage = mensagemRetorno;
        _ = Nativo.SHAppBarMessage(ABM_NEW, ref abd);
        Registrada = true;
    }

    // Devolve o retângulo ocupado pelo teclado no fundo da tela.
    public Nativo.RECT Posicionar(int altura, bool cobrirBarraTarefas)
    {
        int largura = Nativo.GetSystemMetrics(Nativo.SM_CXSCREEN);
        int telaAltura = Nativo.GetSystemMetrics(Nativo.SM_CYSCREEN);

        var abd = Nova();
        abd.uEdge = ABE_BOTTOM;
        // Example: a 1920x1080 screen and altura 420 propose the strip from 0,660 to 1920,1080.
        abd.rc = new Nativo.RECT { Left = 0, Right = largura, Top = telaAltura - altura, Bottom = telaAltura };
        if (!Registrada) return abd.rc;

        // The shell may move the bottom edge up to clear other bars such as the taskbar.
        _ = Nativo.SHAppBarMessage(ABM_QUERYPOS, ref abd);

        if (cobrirBarraTarefas)
        {
            // Cola no fundo da tela, por cima da barra de tarefas.
            int apoio = telaAltura - altura;
            // The top stays at the screen-based apoio but at least one pixel above the adjusted
            // bottom. Example: bottom moved to 1040 with apoio 660 reserves 660 to 1040, while the
            // window still spans 660 to 1080.
            abd.rc.Top = Math.Min(apoio, abd.rc.Bottom - 1);
            _ = Nativo.SHAppBarMessage(ABM_SETPOS, ref abd);
            // A janela ocupa do ponto de apoio até o fundo da tela.
            return new Nativo.RECT { Left = 0, Right = largura, Top = apoio, Bottom = telaAltura };
        }

        // Otherwise the full height sits above whatever bottom the shell returned, so a bottom of
        // 1040 with altura 420 gives a top of 620.
        abd.rc.Top = abd.rc.Bottom - altura;
        _ = Nativo.SHAppBarMessage(ABM_SETPOS, ref abd);
        return abd.rc;
    }

    public void Remover()
    {
        if (!Registrada) return;
        var abd = Nova();
        _ = Nativo.SHAppBarMessage(ABM_REMOVE, ref abd);
        Registrada = false;
    }

    // Mensagem que o Windows manda avisando que a barra de tarefas mudou.
    public bool EhMensagem(int msg) => Registrada && mensagemRetorno != 0 && msg == (int)mensagemRetorno;
}
