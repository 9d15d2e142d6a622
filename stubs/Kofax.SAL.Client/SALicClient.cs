// Stand-in for the client library of the licence server, which can't be had here. It serves the
// server's state from the text file named by SAL_LICENSE_FILE: the first line is the product
// serial number, each further line one licence,
// Name|PeriodicVolumeCurrent|PeriodicVolumeMax|AbsoluteVolumeCurrent|AbsoluteVolumeMax.
// It only reports those counts; it grants and refuses nothing.
using System;
using System.IO;
using System.Linq;

namespace Kofax.SAL.Client
{
    public class SALicClientConnection
    {
        private readonly string[] lines;

        /// <summary>
        /// Reads the server's state; throws, as a client that can't reach its server does, when
        /// SAL_LICENSE_FILE is not set or its file is missing.
        /// </summary>
        public SALicClientConnection()
        {
            string path = Environment.GetEnvironmentVariable("SAL_LICENSE_FILE");
            if (path == null)
            {
                throw new InvalidOperationException("SAL_LICENSE_FILE is not set");
            }
            lines = File.ReadAllLines(path).Where(line => line.Trim() != "").ToArray();
        }

        public string GetDisplayProductSerialNumber()
        {
            return lines[0];
        }

        public int GetLicenseCount()
        {
            return lines.Length - 1;
        }

        public SALicClientInfo GetLicenseInfoFromIndex(int index)
        {
            string[] fields = lines[index + 1].Split('|');
            return new SALicClientInfo
            {
                Name = fields[0],
                PeriodicVolumeCurrent = long.Parse(fields[1]),
                PeriodicVolumeMax = long.Parse(fields[2]),
                AbsoluteVolumeCurrent = long.Parse(fields[3]),
                AbsoluteVolumeMax = long.Parse(fields[4])
            };
        }
    }

    public class SALicClientInfo
    {
        public string Name { get; set; }
        public long PeriodicVolumeCurrent { get; set; }
        public long PeriodicVolumeMax { get; set; }
        public long AbsoluteVolumeCurrent { get; set; }
        public long AbsoluteVolumeMax { get; set; }
    }
}
