using Fenribex.Pos.IPrinter.Models;

namespace Fenribex.Pos.IPrinter
{
    /// <summary>
    /// Contract each printer implementation fulfils; results come back as a PrintResponse.
    /// </summary>
    public interface IPrinter
    {
        /// <summary>
        /// Nome do Printer
        /// </summary>
        string PrintName { get; }        

        /// <summary>
        /// Imprime o Arquivo xml
        /// </summary>
        PrintResponse PrintXml(PrintXmlRequest request);
    }
}
