/*
 * Holds one file transfer in memory: a MemoryStream with its Path and a LastActivity value, plus a
 * nested class that carries only a path. Assigning Data rewinds the new stream to position 0.
 */
using System.IO;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public class FileTransferData
    {
        private MemoryStream data;
        public long LastActivity;
        public string Path;


        public FileTransferData()
        {
            // Goes through the Data setter, so the fresh stream is rewound like any assigned one.
            this.Data = new MemoryStream();
        }

        public MemoryStream Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                data.Seek(0, SeekOrigin.Begin);
            }
        }

        public class FileTransferAttributes
        {
            public string Path;

            public FileTransferAttributes()
            {
            }
        }

    }
}
