using System.IO.Ports;
using Fenribex.Pos.IScale.Enums;

namespace Fenribex.Pos.IScale
{
    /// <summary>
    /// Raised with each weight the scale reports; error is the plug-in's status for that reading.
    /// </summary>
    public delegate void OnDataReceivedHandler(SerialPort serialPort, decimal quantity, int error);

    /// <summary>
    /// Contract each scale implementation fulfils; the host finds them by ScaleName.
    /// </summary>
    public interface IScale
    {
        /// <summary>
        /// Nome da Balança
        /// </summary>
        string ScaleName { get; }

        /// <summary>
        /// Porta serial da Balança
        /// </summary>
        SerialPort ScalePort { get; set; }

        event OnDataReceivedHandler OnDataReceived;

        /// <summary>
        /// Pede o peso; a leitura chega por OnDataReceived
        /// </summary>
        ScaleStatus RequestWeight();
    }
}
