/*
 * Shows user feedback as modal Windows Forms message boxes: errors, information and yes/no
 * questions. It also writes debug text and hex dumps to the console. Each method stands alone and
 * keeps no state, and only DisplayQuestion returns the user's choice. Dump and Printf write to
 * standard output, not to a dialog.
 */
using System;
using System.Windows.Forms;

namespace DNGPacking.Class
{
    class DispMsg
    {
        public void DisplayException(string moduleName, System.Exception e)
        {
            System.Windows.Forms.MessageBox.Show(e.Message, moduleName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        public void DisplayErrMessage(string strTitle, string strMsg)
        {
            System.Windows.Forms.MessageBox.Show(strMsg, strTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        public void DisplayMessage(string strTitle, string strMsg)
        {
            System.Windows.Forms.MessageBox.Show(strMsg, strTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        public void DebugMessage(string strTitle, string strMsg)
        {
            Console.WriteLine(strTitle + ": " + strMsg);
        }

        /// <summary>
        /// Returns DialogResult.Yes or DialogResult.No, depending on the button the user presses.
        /// </summary>
        public DialogResult DisplayQuestion(string strTitle, string strMsg)
        {
            return System.Windows.Forms.MessageBox.Show(strMsg, strTitle, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
        }

        /// <summary>
        /// Prints pTitle, then the first uLen bytes as uppercase two-digit hex, 16 per row, for
        /// example 20 bytes give a row of 16 and a row of 4; uLen above pBuffer.Length throws on
        /// indexing.
        /// </summary>
        public void Dump(String pTitle, Byte[] pBuffer, int uLen)
        {
            Printf(pTitle);
            for (int i = 0; i < uLen; i++)
            {
                // Starts a new row before bytes 0, 16, 32 and so on, so the first byte never
                // shares a line with the title.
                if (i == 0 || (i % 16) == 0)
                {
                    Printf("\n");
                }
                Printf(String.Format("{0:X2} ", pBuffer[i]));
            }
            Printf("\n");
        }

        public void Printf(String strText)
        {
            Console.Write(strText);
        }
    }
}
