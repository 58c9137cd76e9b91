using System;
using System.Linq;
using System.Windows.Forms;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// The page's browser window: the open form of this process whose title matches, none until
    /// one does. Each action runs on the form's own thread.
    /// </summary>
    internal class MyWindow
    {
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public struct WINDOWINFO
        {
            public RECT rcWindow;
        }

        private string m_Title;

        public MyWindow(string title, IntPtr handle, string processId)
        {
            m_Title = title;
            Process = processId;
        }

        /// <summary>
        /// The id of the process that holds the window.
        /// </summary>
        public string Process { get; private set; }

        public bool Visible
        {
            set { Invoke(form => form.Visible = value); }
        }

        public void Activate()
        {
            Invoke(form => form.Activate());
        }

        /// <summary>
        /// The title comes from the page's parameters dictionary, whose values are objects.
        /// </summary>
        public void FindMainWindowByTitle(object title)
        {
            m_Title = Convert.ToString(title);
        }

        /// <summary>
        /// The window's bounds; zeros when there is no window.
        /// </summary>
        public WINDOWINFO GetInfo()
        {
            WINDOWINFO info = new WINDOWINFO();
            Invoke(form =>
            {
                info.rcWindow.Left = form.Left;
                info.rcWindow.Top = form.Top;
                info.rcWindow.Right = form.Right;
                info.rcWindow.Bottom = form.Bottom;
            });
            return info;
        }

        private void Invoke(Action<Form> action)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (form.IsHandleCreated && (string)form.Invoke(new Func<string>(() => form.Text)) == m_Title)
                {
                    form.Invoke(new Action(() => action(form)));
                    return;
                }
            }
        }
    }
}
