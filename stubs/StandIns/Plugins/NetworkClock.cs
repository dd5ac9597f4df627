// Stand-in for NodaTime.NetworkClock (the NodaTime.NetworkClock package; not the real library): there is no time
// server here, so it hands on to NodaTime's real SystemClock.

namespace NodaTime
{
    public sealed class NetworkClock : IClock
    {
        public static NetworkClock Instance { get; } = new NetworkClock();

        NetworkClock() { }

        /// <summary>How long a time fetched from the server is trusted; unused without a server.</summary>
        public Duration CacheTimeout { get; set; } = Duration.FromMinutes(1);

        /// <summary>
        /// Never asks a time server; reads the system clock.
        /// </summary>
        public Instant GetCurrentInstant() => SystemClock.Instance.GetCurrentInstant();
    }
}
