/*
 * Watches focus changes across the desktop through UI Automation. For each focused element in
 * another process, it builds an InfoFoco with the field's identity, its process name, its class
 * path up to the top-level window and its offset within that window, then raises FocoMudou.
 * Handler registration runs on a worker task. FocoMudou is raised on the thread UI Automation uses
 * for the callback, not on the WPF thread, so subscribers must marshal their work. Dispose removes
 * every automation handler.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;

namespace TecladoSollabex
{
    public class MonitorFoco : IDisposable
    {
        public event Action<InfoFoco> FocoMudou;

        /// <summary>
        /// Focus inside this program is ignored, so the keyboard's own controls never become the
        /// target.
        /// </summary>
        private readonly int meuPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// A concurrent cache, because focus callbacks and AvaliarFocoAtual may run on different
        /// threads.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> nomes = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Held in a field so the delegate given to UI Automation stays referenced.
        /// </summary>
        private AutomationFocusChangedEventHandler manipulador;

        /// <summary>
        /// If registration fails, it is only logged, and the monitor then never raises FocoMudou.
        /// </summary>
        public void Iniciar()
        {
            manipulador = new AutomationFocusChangedEventHandler(AoMudarFoco);
            System.Threading.Tasks.Task.Run(() =>
            {
                try { Automation.AddAutomationFocusChangedEventHandler(manipulador); }
                catch (Exception ex) { Registro.Erro("Registrando monitor de foco", ex); }
            });
        }

        /// <summary>
        /// An element that vanishes while being read is expected and ignored. A null result,
        /// meaning no element or our own process, raises nothing.
        /// </summary>
        private void AoMudarFoco(object sender, AutomationFocusChangedEventArgs e)
        {
            try
            {
                var info = Avaliar(sender as AutomationElement);
                if (info != null) FocoMudou?.Invoke(info);
            }
            catch (ElementNotAvailableException) { }
            catch (Exception ex)
            {
                Registro.Erro("Avaliando foco", ex);
            }
        }

        /// <summary>
        /// Any failure, including no focused element being available, yields null.
        /// </summary>
        public InfoFoco AvaliarFocoAtual()
        {
            try { return Avaliar(AutomationElement.FocusedElement); }
            catch { return null; }
        }

        private InfoFoco Avaliar(AutomationElement el)
        {
            if (el == null) return null;
            int pid = el.Current.ProcessId;
            if (pid == meuPid) return null;

            var cur = el.Current;
            var info = new InfoFoco
            {
                Processo = NomeProcesso(pid),
                Nome = cur.Name,
                CampoId = cur.AutomationId,
                CampoClasse = cur.ClassName,
                Chave = string.Join(".", el.GetRuntimeId()),
                Editavel = EhEditavel(el)
            };

            // Caminho de classes desde a janela até o campo.
            var visao = TreeWalker.ControlViewWalker;
            AutomationElement raiz = AutomationElement.RootElement;
            var partes = new System.Collections.Generic.List<string>();
            AutomationElement atual = el;
            // Walks up at most 30 control-view parents, stopping below the desktop root. Each
            // class is inserted at the front, so the path reads from the outermost element down,
            // e.g. "A > B". Afterwards atual is the highest ancestor reached, or el itself when it
            // has no parent below the root.
            for (int i = 0; i < 30; i++)
            {
                AutomationElement pai = visao.GetParent(atual);
                if (pai == null || Automation.Compare(pai, raiz)) break;
                partes.Insert(0, pai.Current.ClassName);
                atual = pai;
            }
            info.Caminho = string.Join(" > ", partes);

            // Janela que contém o campo.
            AutomationElement janela = atual;
            var infoJanela = janela.Current;
            info.JanelaClasse = infoJanela.ClassName;
            info.JanelaTitulo = infoJanela.Name;
            Rect r = cur.BoundingRectangle;
            Rect janelaR = infoJanela.BoundingRectangle;
            // The offset is set only when both rectangles are real. It is scaled by 96 over the
            // window's DPI: at 144 DPI, a 300 px offset becomes 300 × 96 / 144 = 200.
            if (!r.IsEmpty && !janelaR.IsEmpty && !double.IsInfinity(r.X) && !double.IsInfinity(janelaR.X))
            {
                double escala = 96.0 / Dpi(infoJanela.NativeWindowHandle);
                info.X = (int)Math.Round((r.X - janelaR.X) * escala);
                info.Y = (int)Math.Round((r.Y - janelaR.Y) * escala);
            }
            return info;
        }

        /// <summary>
        /// Returns 96 when there is no handle, when the call returns 0 or when it throws.
        /// </summary>
        private static double Dpi(int hwnd)
        {
            try
            {
                uint dpi = hwnd == 0 ? 0 : Nativo.GetDpiForWindow((IntPtr)hwnd);
                return dpi == 0 ? 96 : dpi;
            }
            catch { return 96; }
        }

        /// <summary>
        /// An Edit control counts as editable unless its ValuePattern reports read-only, and it
        /// qualifies even with no ValuePattern at all. Document and ComboBox need a writable
        /// ValuePattern. Disabled elements and all other control types never count.
        /// </summary>
        private static bool EhEditavel(AutomationElement el)
        {
            if (!el.Current.IsEnabled) return false;
            var tipo = el.Current.ControlType;

            bool temValor = el.TryGetCurrentPattern(ValuePattern.Pattern, out object val);
            bool soLeitura = temValor && ((ValuePattern)val).Current.IsReadOnly;

            if (tipo == ControlType.Edit)
                return !soLeitura;
            if (tipo == ControlType.Document || tipo == ControlType.ComboBox)
                return temValor && !soLeitura;
            return false;
        }

        /// <summary>
        /// A failed lookup caches an empty string, so that pid stays blank on later calls.
        /// </summary>
        public string NomeProcesso(int pid)
        {
            return nomes.GetOrAdd(pid, id =>
            {
                try
                {
                    using (Process p = Process.GetProcessById(id))
                        return p.ProcessName;
                }
                catch { return ""; }
            });
        }

        /// <summary>
        /// RemoveAllEventHandlers drops every UI Automation handler this process registered, not
        /// just this monitor's.
        /// </summary>
        public void Dispose()
        {
            try { Automation.RemoveAllEventHandlers(); } catch { }
        }
    }
}
