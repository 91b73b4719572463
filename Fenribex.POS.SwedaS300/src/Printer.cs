/*
 * Exposes a receipt printer reached through the native SI300.DLL library as an IPrinter that MEF
 * can discover. PrintXml passes the request's fields straight to the native XML print call, and
 * checkReturnValue turns the integer it returns into a PrintResponse.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Composition;
using Fenribex.Pos.IPrinter;
using Fenribex.Pos.IPrinter.Models;

namespace Fenribex.POS.SwedaS300
{
    [Export(typeof(IPrinter))]
    public class Printer : IPrinter
    {

        /// <summary>
        /// Each import binds to a cdecl export of SI300.DLL; the DLL must be loadable at runtime,
        /// or the first call throws DllNotFoundException.
        /// </summary>
        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SI300_iImprimirTexto(String texto, int tamanho);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SI300_iImprimirImagem(String arq);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SI300_iCarregarBMPMemoria(String pszpath, int tipo);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SI300_iImprimirBMPMemoria();

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SI300_iImprimirXML(String pszPath, String ptAutorizacao,
                                                    String dhRecto, int tpCupom, String CIDTOKEN,
                                                    string CSC, int viaEstabelecimento, bool Endereco);

        public string PrintName
        {
            // Fixed identifier for this printer, independent of any request.
            get { return "SwedaS300"; }
        }

        #region Commands

        public PrintResponse PrintXml(PrintXmlRequest request)
        {
            // Arguments go in the exact order of the native signature, and none is checked here,
            // so bad input only shows up as the native return code.
            var ret = SI300_iImprimirXML(request.XmlPath,
                                         request.Authorization,
                                         request.Recto,
                                         request.Cupom,
                                         request.CidToken,
                                         request.Csc,
                                         request.ViaEstabelecimento,
                                         request.Endereco);

            return checkReturnValue(ret);
        }

        #endregion

        #region Process's

        /// <summary>
        /// Maps native codes: 1 means success; -99 and 0 get a description. Any other code, such as
        /// -5, gives Success false with ReturnDescription left unset.
        /// </summary>
        private PrintResponse checkReturnValue(int resp)
        {
            var ret = new PrintResponse
            {
                ReturnCode = resp,
                Success = false
            };

            if (resp == 1)
                ret.Success = true;

            if (resp == -99)
                ret.ReturnDescription = "Parâmetro Inválido";

            if (resp == 0)
                ret.ReturnDescription = "Erro: Sem comunicação com a Impressora";

            return ret;
        }

        #endregion
    }
}
