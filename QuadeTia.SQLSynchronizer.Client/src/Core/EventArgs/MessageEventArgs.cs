/*
 * Carries a text status message, such as a "Downloading" notice.
 */
using System;

namespace QuadeTia.SQLSynchronizer.Client.Core.EventArgs
{
    [Serializable]
    public class MessageEventArgs : System.EventArgs
    {
        public string Message;
    }
}
