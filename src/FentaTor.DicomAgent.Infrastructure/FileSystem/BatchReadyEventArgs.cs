/*
 * Event arguments that carry the Files array for a batch-ready notification.
 */
using System;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{
    public class BatchReadyEventArgs : EventArgs
    {
        public string[] Files { get; set; }

        public BatchReadyEventArgs(string[] files)
        {
            Files = files;
        }
    }
}
