/*
 * A SerialPort whose Open keeps a reference to the opened base stream and stops that stream from
 * being finalized. Its Dispose closes the kept stream and puts it back on the finalization queue
 * before the normal disposal. Open and the parameterless Dispose hide the base methods rather than
 * override them, so they run only when called through a SerialPortEx reference.
 */
using System;
using System.IO.Ports;
using System.IO;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    public class SerialPortEx : SerialPort
    {
        private Stream internalBaseStream;

        public void Open()
        {
            try
            {
                base.Open();
                internalBaseStream = this.BaseStream;
                GC.SuppressFinalize(this.BaseStream);
            }
            catch
            {
                throw;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.Container != null)
                {
                    this.Container.Dispose();
                }
            }
            try
            {
                if (internalBaseStream != null && internalBaseStream.CanRead)
                {
                    internalBaseStream.Close();
                    GC.ReRegisterForFinalize(internalBaseStream);
                }
            }
            catch
            {

            }
            base.Dispose(disposing);
        }
    }
}
