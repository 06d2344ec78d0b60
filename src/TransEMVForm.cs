using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

namespace TransEMV
{
    /// <summary>
    /// Summary description for TransEMVForm.
    /// </summary>
    public partial class TransEMVForm : Form
    {
        public bool isLoad = false;
        public bool isClosed = false;
        /// <summary>
        /// Set once an update has been marshalled to the UI thread; this ends the retry loop.
        /// </summary>
        bool bInvokeRequired = false;
        /// <summary>
        /// Seconds without a new message before the form closes itself.
        /// </summary>
        private int m_DisplaySeconds = 60;

        System.Windows.Forms.Timer m_tim;
        DateTime DisplayMsgDT;
        bool bAutoClose = true;

        public TransEMVForm(bool AutoClose = true)
        {
            InitializeComponent();
            DisplayFinalMsg.Text = "";
            this.bAutoClose = AutoClose;
        }

        private void TransEMVForm_Load(object sender, EventArgs e)
        {
            DateTime t = DateTime.Now;
            DisplayTime.Text = "זמן התחלת שידור: " + t.ToShortDateString() + " " + t.ToShortTimeString();

            DisplayMsgDT = DateTime.Now;
            // The timer exists only with auto-close, and StartTimer needs it, so StartTimer is
            // only valid when the form was created with AutoClose true.
            if (bAutoClose)
            {
                m_tim = new System.Windows.Forms.Timer();
                m_tim.Tick += new EventHandler(tim_Tick);
                // Checked every 2 seconds, so the close happens between 60 and 62 seconds after
                // the last message.
                m_tim.Interval = 2000;
                m_tim.Start();
            }
            // Mono makes a hidden label's handle only when it is shown, and until then InvokeRequired is
            // false on the worker thread and its messages are dropped: the handles are made here.
            IntPtr h = DisplayProccessMsg.Handle;
            h = DisplayMsgCode.Handle;
            h = DisplayMsgBlock.Handle;
            // Mono also wraps an AutoSize label's text to the width of its MinimumSize.
            DisplayMsgCode.MinimumSize = DisplayMsgBlock.MinimumSize = System.Drawing.Size.Empty;
            // Set last so that waiters in DisplayProc see the timer already set up.
            isLoad = true;
        }

        void tim_Tick(object sender, EventArgs e)
        {
            // AutoSetDT_StopTimer clears this flag, which pauses closing while the timer keeps
            // ticking.
            if (!bAutoClose)
                return;

            double t = (DateTime.Now - DisplayMsgDT).TotalSeconds;
            if (t > m_DisplaySeconds)
            {
                // Close message after 1 min
                Close();
            }
        }

        /// <summary> 
        /// SetDisplayProccessMsg
        /// 
        /// Used to put text into a control on the form from a different thread
        /// </summary> 
        /// <param name="Msg"></param> 
        /// <param name="LineNum">(0-Terminal,1-Trans type,2-Trans result)</param>
        public void SetDisplayProccessMsg(string Msg, int LineNum, bool bClear = true)
        {
            try
            {
                DateTime t0 = DateTime.Now;
                bInvokeRequired = false;
                // Each message restarts the auto-close countdown.
                DisplayMsgDT = DateTime.Now;

                // InvokeRequired is false on the UI thread and before the window handle exists; in
                // that case the loop retries every 25 ms for up to 1 second and makes no change.
                do
                {
                    if (isClosed)
                        return;

                    // Line numbers are 0 for the terminal, 1 for the process message (which with bClear
                    // also hides code and block), 11 for the code, 12 for the block and 2 for the final
                    // message; any other number changes nothing.
                    switch (LineNum)
                    {
                        case 0: // Terminal Number
                            if (DisplayTerminal.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                // The terminal line uses Invoke and waits; the other lines use
                                // BeginInvoke and return at once.
                                DisplayTerminal.Invoke(new MethodInvoker(() =>
                                {
                                    DisplayTerminal.Text = Msg;
                                    this.Refresh();
                                }));
                            }
                            break;

                        case 1:

                            if (DisplayProccessMsg.InvokeRequired && DisplayMsgCode.InvokeRequired && DisplayMsgBlock.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                if (bClear)
                                {
                                    DisplayMsgCode.BeginInvoke(new MethodInvoker(() =>
                                    {
                                        DisplayMsgCode.Visible = false;
                                        DisplayMsgCode.Text = "";
                                        this.Refresh();
                                    }));
                                    DisplayMsgBlock.BeginInvoke(new MethodInvoker(() =>
                                    {
                                        DisplayMsgBlock.Visible = false;
                                        DisplayMsgBlock.Text = "";
                                        this.Refresh();
                                    }));
                                }

                                DisplayProccessMsg.BeginInvoke(new MethodInvoker(() =>
                                {
                                    DisplayProccessMsg.Visible = true;
                                    DisplayProccessMsg.Text = Msg;
                                    this.Refresh();
                                }));
                            }
                            break;
                        case 11:

                            if (DisplayMsgCode.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                DisplayMsgCode.BeginInvoke(new MethodInvoker(() =>
                                {
                                    DisplayMsgCode.Visible = true;
                                    DisplayMsgCode.Text = Msg;
                                    this.Refresh();
                                }));
                            }
                            break;
                        case 12:
                            if (DisplayMsgBlock.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                DisplayMsgBlock.BeginInvoke(new MethodInvoker(() =>
                                {
                                    DisplayMsgBlock.Visible = true;
                                    DisplayMsgBlock.Text = Msg;
                                    this.Refresh();
                                }));
                            }
                            break;

                        case 2:
                            if (DisplayFinalMsg.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                DisplayFinalMsg.BeginInvoke(new MethodInvoker(() =>
                                {
                                    DisplayFinalMsg.Text = Msg;
                                    this.Refresh();
                                }));
                            }
                            break;
                    }
                    if (!this.InvokeRequired)
                        Thread.Sleep(25);
                } while (!bInvokeRequired && t0.AddSeconds(1) > DateTime.Now);

                bInvokeRequired = false;

            }
            catch
            {
            }
        }

        public void StartTimer()
        {
            m_tim.Start();
        }

        public void AutoSetDT_StopTimer(DateTime DT)
        {
            // Closing stays paused until AutoSetDT_StartTimer; after that, elapsed time is
            // measured from DT.
            this.bAutoClose = false;
            DisplayMsgDT = DT;
        }

        public void AutoSetDT_StartTimer()
        {
            this.bAutoClose = true;
        }

        public void CloseForm()
        {
            lock (this)
            {
                try
                {
                    // When called on the UI thread, or after the handle is gone, InvokeRequired is
                    // false and nothing is closed. The close is posted, not waited for: Mono raises
                    // FormClosed inside Close, and its handler takes the lock held here.
                    if (!isClosed && DisplayProccessMsg.InvokeRequired && DisplayFinalMsg.InvokeRequired && DisplayMsgBlock.InvokeRequired && DisplayMsgCode.InvokeRequired)
                        DisplayProccessMsg.BeginInvoke(new MethodInvoker(() => { Close(); }));
                }
                catch
                {
                    // If Invoke fails, the form is treated as closed.
                    isClosed = true;
                }
            }
        }

        private void DisplayProccessMsg_Click(object sender, EventArgs e)
        {

        }

        private void TransEMVForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (this)
            {
                // Set on every close, including by timer or CloseForm; SetDisplayProccessMsg and
                // isClosedByUser read it. The auto-close timer ends with the form.
                isClosed = true;
                if (m_tim != null)
                    m_tim.Dispose();
            }
        }
    }
}
