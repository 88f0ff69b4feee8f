namespace Synotec.Common.Utils
{
    /// <summary>
    /// Sequential ("COMB") GUIDs: random, except that the last six bytes hold the creation time, so
    /// ids made later sort after earlier ones in the database index.
    /// </summary>
    public static class GuidComb
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A new GUID whose bytes 10-11 are the days since 1900-01-01 and bytes 12-15 the time of
        /// day in units of 1/300 second (UTC), both big-endian; the first ten bytes are random.
        /// </summary>
        public static Guid New()
        {
            var guidBytes = Guid.NewGuid().ToByteArray();
            var now = DateTime.UtcNow;

            var daysBytes = BitConverter.GetBytes((now - BaseDate).Days);
            var timeBytes = BitConverter.GetBytes((long)(now.TimeOfDay.TotalMilliseconds / 3.333333));
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(daysBytes);
                Array.Reverse(timeBytes);
            }

            Array.Copy(daysBytes, daysBytes.Length - 2, guidBytes, guidBytes.Length - 6, 2);
            Array.Copy(timeBytes, timeBytes.Length - 4, guidBytes, guidBytes.Length - 4, 4);
            return new Guid(guidBytes);
        }
    }
}
