/*
 * Loads scale drivers through MEF from the "scales" directory and picks the one whose name
 * matches, ignoring case. Before each weight request it hands that driver this object's serial
 * port. It then re-raises the driver's readings through its own event, with the quantity rounded
 * to three decimals. FinalizeScale, also run by the finalizer, closes an open port and disposes
 * it.
 */
namespace NativeMessageProcessing
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.ComponentModel.Composition;
    using Fenribex.Pos.IScale;

    public class Scale
    {
        /// <summary>
        /// Callers receive the port, the rounded quantity and the driver's error code.
        /// </summary>
        public delegate void OnDataReceivedHandler(SerialPort serialPort, decimal quantity, int error);

        public event OnDataReceivedHandler OnDataReceived;

        // The [ImportMany] attribute will be used to import the objects
        // from mef Catalog (directory "scales")
        [ImportMany(typeof(IScale))]
        private IEnumerable<IScale> MyScales = new List<IScale>();

        // Communication port variable
        private SerialPort _commPort;

        private IScale _scale;

        public SerialPort CommunicationPort
        {
            get { return _commPort; }
            set { _commPort = value; }
        }

        public List<String> ScaleNames
        {
            // The list is empty when no driver was loaded.
            get { return MyScales.Select(r => r.ScaleName).ToList(); }
        }

        public IScale CurrentScale
        {
            get { return _scale; }
        }

        public Scale()
        {

        }

        /// <summary>
        /// Directory and type-load failures are swallowed, and composition failures are written to
        /// the console. In each of these cases _scale stays null, so RequestWeight later reports
        /// ERROR.
        /// </summary>
        public Scale(string scaleName, SerialPort comport)
        {
            _commPort = comport;
            try
            {
                MyScales = new List<IScale>();
                var catalog = new DirectoryCatalog("scales");
                catalog.Refresh();

                var container = new CompositionContainer(catalog);
                // ComposeParts fills the ImportMany field with every IScale export found in the
                // catalog.
                container.ComposeParts(this, MyScales);

                foreach (IScale o in MyScales)
                {
                    if (o.ScaleName.ToLower() == scaleName.ToLower())
                    {
                        _scale = o;
                        break;
                    }
                }

                // The driver's readings are forwarded only when a name matched.
                if (_scale != null) _scale.OnDataReceived += ScaleOnDataReceived;
            }
            catch (ReflectionTypeLoadException)
            {
            }
            catch (CompositionException compositionException)
            {
                Console.WriteLine(compositionException.ToString());
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        private void ScaleOnDataReceived(SerialPort serialPort, decimal quantity, int error)
        {
            // Example: 1.2345 becomes 1.235, 1.2344 becomes 1.234, and 0.0005 becomes 0.001
            // because midpoints round away from zero.
            quantity = Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
            OnDataReceived?.Invoke(serialPort, quantity, error);
        }

        public Fenribex.Pos.IScale.Enums.ScaleStatus RequestWeight()
        {
            if (_scale == null) return Fenribex.Pos.IScale.Enums.ScaleStatus.ERROR;
            // The port is handed to the driver again on every request, so the driver always uses
            // this object's port.
            _scale.ScalePort = _commPort;
            return _scale.RequestWeight();
        }

        ~Scale()
        {
            FinalizeScale();
        }

        public void FinalizeScale()
        {
            if (_commPort != null)
            {
                if (_commPort.IsOpen)
                {
                    _commPort.ErrorReceived += ComportErrorReceived;
                    _commPort.Close();
                }
                _commPort.Dispose();
            }
        }

        private void ComportErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Clears the port reference when the port reports an error.
            _commPort = null;
        }
    }
}
