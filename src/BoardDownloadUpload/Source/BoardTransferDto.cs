/*
 * Serializable plain-data types for a transfer file: a header holding version, source grid size,
 * creation time and run count, plus colored runs.
 */
using System;

namespace BoardDownloadUploadMod
{
    [Serializable]
    public class TransferRunDto
    {
        public float y;
        public float x0;
        public float x1;
        public int color;
    }

    [Serializable]
    public class TransferFileDto
    {
        public int version = 2;
        public int sourceGridW;
        public int sourceGridH;
        public string createdAtUtc = "";
        public int runCount;
        /// <summary>
        /// The empty-array default means a freshly constructed instance never has null runs.
        /// </summary>
        public TransferRunDto[] runs = new TransferRunDto[0];
        public string runsPackedInt = "";
    }
}
