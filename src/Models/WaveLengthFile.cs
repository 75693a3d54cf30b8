namespace MELTETIX.WGT.Models.HostModel
{
    /// <summary>
    /// The .wfm files of one measurement, one per wavelength.
    /// </summary>
    public class WaveLengthFile
    {
        public string WaveAFile { get; set; }
        public string WaveBFile { get; set; }
    }
}
