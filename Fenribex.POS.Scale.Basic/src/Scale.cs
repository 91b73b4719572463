/*
 * Reads a weight from a serial-port scale and reports it through the OnDataReceived event. The
 * port must be set through the interface property before RequestWeight opens it, clears both
 * buffers and attaches the receive handler. Each arrival detaches the handler, so every request
 * yields at most one reported weight.
 */
using System;
using System.ComponentModel.Composition;
using Fenribex.Pos.IScale;
using Fenribex.Pos.IScale.Enums;


namespace Fenribex.POS.Scale.Basic
{
    [Export(typeof (IScale))]
    public class Scale : IScale
    {
        public string ScaleName
        {
            get { return "Basic"; }
        }

        private System.IO.Ports.SerialPort _scalePort;

        System.IO.Ports.SerialPort IScale.ScalePort
        {
            get { return _scalePort; }
            set
            {
                _scalePort = value;
                // A threshold of 1 raises DataReceived as soon as a single byte is buffered.
                _scalePort.ReceivedBytesThreshold = 1;
            }
        }

        public event OnDataReceivedHandler OnDataReceived;

        public ScaleStatus RequestWeight()
        {
            try
            {
                if (_scalePort == null)
                    return ScaleStatus.LptNotFound;

                if (!_scalePort.IsOpen)
                    _scalePort.Open();

                if (!_scalePort.IsOpen)
                    return ScaleStatus.Closed;

                _scalePort.DiscardInBuffer();
                _scalePort.DiscardOutBuffer();

                // Removing before adding keeps at most one subscription, however often
                // RequestWeight is called.
                _scalePort.DataReceived -= ScalePortDataReceived;
                _scalePort.DataReceived += ScalePortDataReceived;


                return ScaleStatus.Ok;
            }
            catch (System.IO.IOException)
            {
                //Not Found
                return ScaleStatus.LptNotFound;
            }
        }

        void ScalePortDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            _scalePort.DataReceived -= ScalePortDataReceived;

            string data = _scalePort.ReadExisting();

            // With no subscriber the data is dropped and the handler stays detached until the next
            // request.
            if(OnDataReceived!=null)
            {
                // InvariantCulture is read-only, so a clone is needed before its separator can be
                // set; "12.50" then parses to 12.50.
                var numberFormatInfo = (System.Globalization.CultureInfo) System.Globalization.CultureInfo.InvariantCulture.Clone();
                numberFormatInfo.NumberFormat.NumberDecimalSeparator = ".";

                decimal weight;
                // Empty or unparsable data is no reading: the handler is attached again to wait for
                // the reply.
                if (!Decimal.TryParse(data, System.Globalization.NumberStyles.Any, numberFormatInfo, out weight))
                {
                    _scalePort.DataReceived += ScalePortDataReceived;
                    return;
                }

                OnDataReceived(_scalePort, weight, 0);
            }
        }
    }



}
