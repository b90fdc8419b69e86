using System;

namespace Galvotra.Diagnostics
{
   /// <summary>
   /// Represents a peak in the CDP spectrum.
   /// </summary>
   /// <param name="Frequency">The frequency.</param>
   /// <param name="Amplitude">The amplitude.</param>
   /// <param name="Channel">The channel.</param>
   /// <param name="LeftIndex">The left index.</param>
   /// <param name="RightIndex">The right index.</param>
   public sealed record CdpPeakSearchResult(
      Double Frequency,
      Double Amplitude,
      Double Channel,
      Int32 LeftIndex,
      Int32 RightIndex,
      Boolean FoundPeak
      );
}
