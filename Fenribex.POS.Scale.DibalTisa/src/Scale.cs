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
                // The handler is removed before it is added, so setting the same port again, as the
                // host does on each request, does not raise the event twice.
                if (value != null)
                {
                    _scalePort.DataReceived -= ScalePortDataReceived;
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
            int integerPart, decimals;
            decimal fractionPart;
            // The decimal count comes from the third character of the reply, separate from the
            // fixed three-place split below. A reply whose fields are not numbers is ignored too.
            if (!int.TryParse(weight.Substring(0, 2), out integerPart) || !decimal.TryParse(weight.Substring(2, 3), out fractionPart) || !int.TryParse(data.Substring(2, 1), out decimals))
            {
                return;
            }
            // The five characters hold two integer digits then three fraction digits, so "01250"
            // gives 1 + 250/1000 = 1.250.
            decimal decimalWeight = integerPart + fractionPart / 1000;

            if (OnDataReceived != null)
            {
                OnDataReceived(_scalePort, decimalWeight, decimals);
            }
        }
    }
}
