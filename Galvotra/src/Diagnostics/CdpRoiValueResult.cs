using System;
using System.Text.Json.Serialization;

namespace Galvotra.Diagnostics
{
   /// <summary>
   /// Represents the result of a ROI value calculation.
   /// </summary>
   public sealed record CdpRoiValueResult(
      Double PeakAmplitude,
      Double PeakFrequency,
      Double PeakRatio,
      Double AverageValue,
      Double AverageLeftFrequency,
      Double AverageRightFrequency,
      Int32 LeftIndex,
      Int32 RightIndex,
      String Comment
      );
}
