/*
 * Holds the success flag, code and description that IPrinter.PrintXml returns.
 */
using System;

namespace Fenribex.Pos.IPrinter.Models
{
    public class PrintResponse
    {
        public Boolean Success { get; set; }
        public Int32 ReturnCode { get; set; }
        public string ReturnDescription { get; set; }
    }
}
