/*
 * Drives a serial-port scale. RequestWeight opens the assigned port if needed and writes a
 * one-character request. The reply arrives later through the port's DataReceived event, and the
 * handler turns five digits of it into a weight and raises OnDataReceived. A port must be assigned
 * through ScalePort before a request can succeed.
 */
using System;
using System.ComponentModel.Composition;
using System.IO.Ports;
using Fenribex.Pos.IScale;
using Fenribex.Pos.IScale.Enums;

namespace Fenribex.POS.Scale.ToledoPr1
{
    /// <summary>
    /// MEF exports this class under the IScale contract, so a host can find it by composition.
    /// </summary>
    [Export(typeof (IScale))]
    public class Scale : IScale
    {
        #region Private Variables

        private SerialPort _scalePort;

        #endregion

        #region Event Handlers

        public event OnDataReceivedHandler OnDataReceived;

        #endregion

        #region Properties

        public string ScaleName { get { return "Toledo Pr1"; } }

        SerialPort IScale.ScalePort 
        { 
            get { return _scalePort; }
            set 
            {
                _scalePort = value;

                // The handler is detached before it is attached, so assigning the same port again,
                // as the host does on each request, raises OnDataReceived once per reply.
                if (value != null)
                {
                    _scalePort.DataReceived -= ScalePortDataReceived;
                    _scalePort.DataReceived += ScalePortDataReceived;
                }
            } 
        }

        #endregion

        #region Public Functions

        public ScaleStatus RequestWeight()
        {
            try
            {
                if (_scalePort == null) return ScaleStatus.ErrorScalePortNotAssigned;
                // The port is opened lazily on the first request, and IsOpen is checked again
                // afterwards.
                if (!_scalePort.IsOpen) _scalePort.Open();
                if (!_scalePort.IsOpen) return ScaleStatus.ErrorScalePortNotOpen;
                // The request is the single character with code 5, and no reply is awaited here.
                _scalePort.Write(Convert.ToString((char)5));
                return ScaleStatus.Success;
            }
            catch (System.IO.IOException)
            {
                return ScaleStatus.ErrorScalePortNotAssigned;
            }
        }

        #endregion

        #region Private Functions

        private void ScalePortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var responseString = "";
            int responseStatus = 0;

            try
            {
                responseString = _scalePort.ReadExisting();
            }
            catch (Exception)
            {
            }

            // Replies shorter than seven characters are dropped and raise no event.
            if (responseString.Length < 7) return;

            decimal weightValue = 0;
            var numericValue = 0;
            // The first character is skipped, and characters 1 to 5 hold the weight digits.
            responseString = responseString.Substring(1, 5);

            if (int.TryParse(responseString, out numericValue)) 
            {
                // The first two digits are whole units and the last three are thousandths, so
                // "01234" gives 1 + 234/1000 = 1.234.
                weightValue = int.Parse(responseString.Substring(0, 2)) + decimal.Parse(responseString.Substring(2, 3)) / 1000;
                // The status passed to subscribers stays 0.
                if (OnDataReceived != null) OnDataReceived(_scalePort, weightValue, responseStatus);
            }
        }

        #endregion

    }
}
