namespace iTWO.Interfaces.Helper
{
    using CALBETO.Visual.iTWO.Interfaces;
    using System.Diagnostics;
    using System.Windows.Forms;

    public class BaselineTaskLogging : IBaselineTaskLogging
    {
        public void WriteLine(EBaselineTaskLoggingLevel loggingLevel, string message)
        {
            Trace.WriteLine($"{loggingLevel.ToString()}: {message}");

            if (loggingLevel == EBaselineTaskLoggingLevel.Error)
            {
                // The throwaway topmost form is the owner so the error box appears above other
                // windows; the message box blocks until OK is pressed, then the form is disposed.
                using (var form = new System.Windows.Forms.Form { TopMost = true, TopLevel = true })
                {
                    MessageBox.Show(form, message, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }
    }
}
