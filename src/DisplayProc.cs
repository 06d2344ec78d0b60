/*
 * Wraps a TransEMVForm progress window so that callers can open it, post lines to it, steer its
 * auto-close timer and close it. The constructor turns display on from its argument and runs
 * Windows Forms setup once per process; if that setup or ShowDialog fails, display is turned off
 * for this object. Most methods do nothing when display is off. DisplayMsg and StartTimer wait up
 * to two seconds for ShowDialog to create or load the form.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using TransStructures;

namespace TransEMV
{
    /// <summary>
    /// Class for open and document display during the automatic
    /// and control them.
    /// </summary>
    public class DisplayProc
    {
        /// <summary>
        /// Shared by all instances, so the Windows Forms setup runs at most once per process. It is
        /// cleared even when that setup threw, so later instances keep display on.
        /// </summary>
        static bool bFirst = true;

        public bool m_isDisplayWin;
        TransEMVForm m_transEMVForm;
        Thread m_transThread;


        public DisplayProc(int display)
        {
            this.m_isDisplayWin = display == 1;

            if (m_isDisplayWin & bFirst)
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
                catch
                {
                    // No Display if something wrong
                    m_isDisplayWin = false;
                }
                bFirst = false;
            }

        }

        public void SetThread(Thread t)
        {
            this.m_transThread = t;
        }

        #region Display
        public void ShowDialog(bool bAutoClose = true)
        {
            try
            {
                if (m_transEMVForm == null)
                    m_transEMVForm = new TransEMVForm(bAutoClose);

                if (!m_isDisplayWin)
                    return;

                // Form.ShowDialog is modal and returns only when the form closes, so the
                // two-second wait after it normally ends at once because the Load handler has
                // already set isLoad.
                m_transEMVForm.ShowDialog();

                DateTime t = DateTime.Now;
                while (!m_transEMVForm.isLoad & t.AddSeconds(2) > DateTime.Now)
                    Thread.Sleep(10);
            }
            catch
            {
                m_isDisplayWin = false;
            }
        }

        /// <summary>
        /// The FontStyle value is cast to int to choose the form's line: Regular (0) is the
        /// terminal, Bold (1) the process message and Italic (2) the final message.
        /// </summary>
        public void DisplayMsg(string s, FontStyle LineNum, bool bClear = true)
        {
            try
            {
                if (!m_isDisplayWin)
                    return;

                DateTime t = DateTime.Now;
                while (m_transEMVForm == null & t.AddSeconds(2) > DateTime.Now)
                    Thread.Sleep(10);

                if (m_transEMVForm != null)
                    m_transEMVForm.SetDisplayProccessMsg(s, (int)LineNum, bClear);
            }
            catch
            { }
        }

        public void AutoSetDT_StopTimer(DateTime DT)
        {
            if (!m_isDisplayWin)
                return;
            // Needs the form made by ShowDialog first; with display on and no form yet, this call
            // throws.
            m_transEMVForm.AutoSetDT_StopTimer(DT);
        }

        public void AutoSetDT_StartTimer()
        {
            if (!m_isDisplayWin)
                return;
            m_transEMVForm.AutoSetDT_StartTimer();
        }

        public void StartTimer()
        {
            if (!m_isDisplayWin)
                return;
            // Waits up to 2 seconds for ShowDialog to create the form and its Load handler to run.
            DateTime t = DateTime.Now;
            while ((m_transEMVForm == null || !m_transEMVForm.isLoad) & t.AddSeconds(2) > DateTime.Now)
                Thread.Sleep(100);

            // After the wait the form is checked again, so a form that never loaded gets no timer
            // start.
            if (m_isDisplayWin && m_transEMVForm != null && m_transEMVForm.isLoad)
                m_transEMVForm.StartTimer();
        }

        public IWin32Window GetWindow()
        {
            if (!m_isDisplayWin)
                return null;
            return m_transEMVForm;
        }

        public void CloseDialog()
        {
            if (!m_isDisplayWin)
                return;

            m_transEMVForm.CloseForm();
        }

        public bool isClosedByUser()
        {
            if (!m_isDisplayWin)
                return false;
            return m_transEMVForm.isClosed;
        }

        #endregion

    }
}
