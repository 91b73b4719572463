/*
 * Finds a fiscal printer driver by name and forwards XML print requests to it. The constructor
 * uses MEF to load every exported IPrinter from a "printers" directory, relative to the current
 * directory. It keeps the first one whose PrintName matches without regard to case. If loading
 * fails or nothing matches, _printer stays null and PrintDocument returns a failed PrintResponse
 * instead of throwing.
 */
using Fenribex.Pos.IPrinter.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;

namespace NativeMessageProcessing
{
    public class PrintFiscal
    {
        public enum TipoLeitura
        {
            Completa = 0,
            Simplificada = 1
        }

        [ImportMany(typeof(Fenribex.Pos.IPrinter.IPrinter))]
        IEnumerable<Fenribex.Pos.IPrinter.IPrinter> Printers;
        Fenribex.Pos.IPrinter.IPrinter _printer;
        string _connName = "";

        public PrintFiscal(string printerName)
        {
            try
            {
                Printers = new List<Fenribex.Pos.IPrinter.IPrinter>();
                var directoryCatalog = new DirectoryCatalog("printers");
                directoryCatalog.Refresh();
                var container = new CompositionContainer(directoryCatalog);
                // Fills the ImportMany Printers field with each IPrinter export found in the
                // catalog.
                container.ComposeParts(this, Printers);
                foreach (var item in Printers)
                {
                    // Both names are lowercased, so "Epson" matches "EPSON".
                    if (item.PrintName.ToLower() == printerName.ToLower())
                    {
                        _printer = item;
                        break;
                    }
                }
            }
            catch (ReflectionTypeLoadException)
            {
            }
            catch (CompositionException compositionException)
            {
                Console.WriteLine(compositionException.ToString());
            }
        }

        public PrintResponse PrintDocument(PrintXmlRequest data)
        {
            if (_printer == null)
            {
                // This is the failure response when no printer was matched at construction.
                return new PrintResponse { Success = false, ReturnDescription = "Erro ao inicializar interface com impressora" };
            }
            return _printer.PrintXml(data);
        }
    }
}
