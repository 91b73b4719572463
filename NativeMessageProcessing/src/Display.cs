/*
 * Writes text to a serial port on a BackgroundWorker so callers never wait on the port. ShowInfo
 * builds a 40-character string from two fields of 20 characters each, and SendToDisplay stores it
 * in fields shared with the worker. The worker keeps writing until no newer text is pending. The
 * port is opened by the SerialPort constructor and closed and disposed by FinalizeDisplay or the
 * finalizer.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;

namespace NativeMessageProcessing
{
    public class Display
    {
        /// <summary>
        /// Set by SendToDisplay and cleared by the worker; together with _text it tells the worker
        /// which text to write.
        /// </summary>
        bool _existsnewdata = false;
        BackgroundWorker serialbgwork = new BackgroundWorker();
        SerialPort _comport = new SerialPort();
        string _text = "";
        public Display()
        {

        }

        /// <summary>
        /// Open failures are swallowed and leave the port closed; writes are then skipped because
        /// DoWork checks IsOpen.
        /// </summary>
        public Display(SerialPort comport)
        {
            _comport = comport;
            try
            {
                if (_comport != null && !String.IsNullOrEmpty(_comport.PortName) && !_comport.IsOpen)
                {
                    _comport.Open();
                }
            }
            catch (System.IO.IOException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
            serialbgwork.WorkerSupportsCancellation = true;
            serialbgwork.DoWork += new DoWorkEventHandler(serialbgwork_DoWork);
            serialbgwork.RunWorkerCompleted += new RunWorkerCompletedEventHandler(serialbgwork_RunWorkerCompleted);
        }

        /// <summary>
        /// Releases the port if FinalizeDisplay was never called.
        /// </summary>
        ~Display()
        {
            FinalizeDisplay();
        }

        public void FinalizeDisplay()
        {
            if (_comport != null)
            {
                if (_comport.IsOpen)
                {
                    _comport.ErrorReceived += Comport_ErrorReceived;
                    _comport.Close();
                }
                _comport.Dispose();
            }
        }

        void Comport_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            _comport = null;
        }

        void serialbgwork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Runs on a worker thread, so any IOException or UnauthorizedAccessException from Write
        /// ends this run silently.
        /// </summary>
        void serialbgwork_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The flag is cleared before each write, so text set while a write runs is written
                // next.
                while (_existsnewdata)
                {
                    _existsnewdata = false;
                    if (_comport != null && !String.IsNullOrEmpty(_comport.PortName) && _comport.IsOpen)
                    {
                        _comport.Write(_text);
                    }
                }
            }
            catch (System.IO.IOException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
        }

        /// <summary>
        /// For example, "2", "Coffee" and "3.50" give "2 Coffee" padded to 20 characters, followed
        /// by "3.50" right-aligned in the next 20.
        /// </summary>
        public void ShowInfo(string quantity, string description, string total)
        {
            string text1 = WrapText(String.Format("{0} {1}", quantity, description));
            string text2 = WrapText(total);
            //format text to write
            text1 = text1.PadRight(20);
            text2 = text2.PadLeft(20);
            SendToDisplay(text1 + text2);
        }

        /// <summary>
        /// Unlike the other overload, both fields are left-aligned.
        /// </summary>
        public void ShowInfo(string text1, string text2)
        {
            //format text to write
            text1 = WrapText(text1).PadRight(20);
            text2 = WrapText(text2).PadRight(20);
            SendToDisplay(text1 + text2);
        }

        /// <summary>
        /// Without the event handlers wired by the SerialPort constructor, the worker has no DoWork
        /// handler and the text is never written.
        /// </summary>
        public void SendToDisplay(string text)
        {
            // Only the latest text is kept; if the worker is already busy it writes this text after
            // the write in progress.
            _existsnewdata = true;
            _text = text;
            if (!serialbgwork.IsBusy)
            {
                serialbgwork.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Keeps only the first 20 characters, so each field fits its 20-character slot; a null
        /// string throws here.
        /// </summary>
        private string WrapText(string text)
        {
            if (text.Length > 20)
            {
                text = text.Substring(0, 20);
            }
            return text;
        }
    }
}
