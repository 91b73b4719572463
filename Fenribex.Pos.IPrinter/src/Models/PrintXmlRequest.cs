using System;

namespace Fenribex.Pos.IPrinter.Models
{
    /// <summary>
    /// Request to print one invoice XML; optional fields start with defaults so callers set only
    /// what differs.
    /// </summary>
    public class PrintXmlRequest
    {

        /// <summary>
        /// Inicializar IPrint
        /// </summary>
        public PrintXmlRequest()
        {
            // Empty strings rather than null for the optional text fields; XmlPath and Recto stay
            // null until set.
            Authorization = "";
            // Cupom defaults to 0, the normal layout; 1 selects the receipt layout.
            Cupom = 0;
            CidToken = "";
            Csc = "";
            // Defaults to one store copy and the address printed.
            ViaEstabelecimento = 1;
            Endereco = true;
        }

        /// <summary>
        /// Caminho do Arquivo XML a ser impresso.
        /// </summary>
        public string XmlPath { get; set; }
        
        /// <summary>
        /// Autorização
        /// </summary>
        public string Authorization { get; set; }

        /// <summary>
        /// Recto
        /// </summary>
        public string Recto { get; set; }

        /// <summary>
        /// Tipo do DANFE Opcional ( 0 - Normal / 1  Cupom )
        /// </summary>
        public int Cupom { get; set; }

        /// <summary>
        /// CIDToken Opcional ( Token de inclusão de informação do consumidor )
        /// </summary>
        public string CidToken { get; set; }

        /// <summary>
        /// CSC Opcional ( Código de Segurança )
        /// </summary>
        public string Csc { get; set; }

        /// <summary>
        /// Via do Estabelecimento
        /// </summary>
        public int ViaEstabelecimento { get; set; }

        /// <summary>
        /// Endereço
        /// </summary>
        public Boolean Endereco { get; set; }
    }

}
