using System;

namespace Talrotrolp.TerminalApiEx
{
    /// <summary>
    /// Base of the arguments of BlpComponent.ComponentEvent.
    /// </summary>
    public class BlpComponentEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raised once the terminal has destroyed the component.
    /// </summary>
    public class BlpComponentDestroyedEventArgs : BlpComponentEventArgs
    {
    }
}
