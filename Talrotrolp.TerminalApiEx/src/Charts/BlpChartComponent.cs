using System;

namespace Talrotrolp.TerminalApiEx.Charts
{
    /// <summary>
    /// The terminal's chart component, "BCHART".
    /// </summary>
    public class BlpChartComponent : BlpComponent
    {
        internal BlpChartComponent(string cookie, int acid, IntPtr hwnd)
            : base(cookie, acid, hwnd)
        {
        }
    }
}
