namespace Galvotra.Diagnostics;

/// <summary>
/// Модель экстраполяции состояния машины.
/// </summary>
public enum DiagnosticPrognosisModel
{
    Linear = 0,
    Polynomial
}

public static class DiagnosticPrognosisModelExtensions
{
    extension(DiagnosticPrognosisModel)
    {
        /// <summary>Ранг тяжести состояния для сравнения прогнозного и целевого состояний.</summary>
        public static int Severity(FaultState state) => state switch
        {
            FaultState.High => 3,
            FaultState.Medium => 2,
            FaultState.Low => 1,
            _ => 0
        };
    }
}
