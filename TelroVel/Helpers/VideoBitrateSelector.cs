namespace TelroVel.Helpers
{
    public static class VideoBitrateSelector
    {
        /// <summary>
        /// Kush gauge: width x height x frame rate x motion factor (2, medium motion) x 0.07 bits per second,
        /// a quarter more for HDR.
        /// </summary>
        public static long SuggestedBitrate(int width, int height, int frameRate, bool isHdr)
        {
            return (long) (width * (long) height * frameRate * 2 * 0.07 * (isHdr ? 1.25 : 1));
        }
    }
}
