using System;
using System.ComponentModel.Composition;
using System.IO.Ports;
using Fenribex.Pos.IScale;
using Fenribex.Pos.IScale.Enums;

namespace Fenribex.POS.Scale.DibalTisa
{
    [Export(typeof(IScale))]
    public class Scale : IScale
    {
        private SerialPort _scalePort;

        public event OnDataReceivedHandler OnDataReceived;

        public string ScaleName
        {
            get
            {
                return "Dibal/Tisa";
            }
        }

        SerialPort IScale.ScalePort
        {
            get
            {
                return _scalePort;
            }
            set
            {
                _scalePort = value;
                // Each non-null assignment adds another handler, so setting the same port twice
                // raises the event twice.
                if (value != null)
                {
                    _scalePort.DataReceived += ScalePortDataReceived;
                }
            }
        }

        public ScaleStatus RequestWeight()
        {
            try
            {
                if (_scalePort == null)
                {
                    return ScaleStatus.NOT_CONFIGURED;
                }

                if (!_scalePort.IsOpen)
                {
                    _scalePort.Open();
                }

                // Open throws on failure, so this is only a fallback.
                if (!_scalePort.IsOpen)
                {
                    return ScaleStatus.NOT_OPEN;
                }

                _scalePort.Write("98000001\r\n");

                return ScaleStatus.OK;

            }
            catch (System.IO.IOException)
            {
                return ScaleStatus.NOT_CONFIGURED;
            }
        }

        private void ScalePortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string data = "";

            try
            {
                data = _scalePort.ReadLine();
            }
            catch (Exception)
            {
                
            }
            
            // A failed read leaves data empty, so this check also drops read errors; replies
            // shorter than 16 characters are ignored.
            if (data.Length < 16)
            {
                return;
            }

            string weight = data.Substring(3, 5);
            // The five characters hold two integer digits then three fraction digits, so "01250"
            // gives 1 + 250/1000 = 1.250; non-numeric text throws here.
            decimal decimalWeight = int.Parse(weight.Substring(0, 2)) + decimal.Parse(weight.Substring(2, 3)) / 1000;

            // The decimal count comes from the third character of the reply, separate from the
            // fixed three-place split above.
            int decimals = int.Parse(data.Substring(2, 1));

            if (OnDataReceived != null)
            {
                OnDataReceived(_scalePort, decimalWeight, decimals);
            }
        }
    }
}
