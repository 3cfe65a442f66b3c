// Stands in for the cloud's record of an online company file: where the server keeps it and the data file it came from.
namespace Huxley.Cloud.Stubs
{
    using System;

    public class OnlineFile
    {
        public OnlineFile(Guid dataFileGuid, string path)
        {
            DataFileGuid = dataFileGuid;
            Path = path;
        }

        public Guid DataFileGuid { get; }

        public string Path { get; }
    }
}
