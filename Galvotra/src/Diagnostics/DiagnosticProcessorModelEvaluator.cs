/*
 * Fits a curve to X/Y points and extrapolates it to one target X. The result holds the value,
 * model name, degree, coefficients and a description; when a step cannot proceed it is an
 * Unsupported result with reason text. Exponential, logarithmic and power models become
 * straight-line fits by taking logs of Y, X or both. The fit solves least-squares normal equations
 * by Gauss-Jordan elimination, evaluates the polynomial with Horner's rule, and applies Exp where
 * Y was logged. TryEvaluateNext uses positions 1..n as X and predicts position n+1.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// D-17 model/polyPower transformation for one processor.
/// </summary>
public static class DiagnosticProcessorModelEvaluator
{
    /// <summary>
    /// Upper bound on the polynomial degree applied by NormalizePower.
    /// </summary>
    private const int MaxPolynomialPower = 10;

    /// <summary>
    /// Model codes accepted from callers; NormalizeModel maps any other value to PolynomialModel.
    /// </summary>
    private const int PolynomialModel = 0;
    private const int ExponentialModel = 1;
    private const int LogarithmicModel = 2;
    private const int PowerModel = 3;

    public static DiagnosticProcessorModelResult TryEvaluateNext(
        IReadOnlyList<float> samples,
        ProcessorRecord processor)
    {
        if (samples.Count < 2)
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: недостаточно точек для аппроксимации");

        var xs = new double[samples.Count];
        var ys = new double[samples.Count];
        for (var i = 0; i < samples.Count; i++)
        {
            // X is 1-based so the logarithmic and power models, which need X > 0, accept sample
            // positions; for 3 samples X is 1, 2, 3 and the target is 4.
            xs[i] = i + 1;
            ys[i] = samples[i];
        }

        // TryEvaluate normalizes model and power again, which returns the same values for
        // already-normalized input.
        var model = NormalizeModel(processor.Model);
        var power = NormalizePower(processor.PolynomialPower, samples.Count, model);
        return TryEvaluate(xs, ys, model, power, samples.Count + 1);
    }

    public static DiagnosticProcessorModelResult TryEvaluate(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        int model,
        int polynomialPower,
        double targetX)
    {
        if (x.Count != y.Count || x.Count < 2)
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: нужны минимум две пары X/Y");

        model = NormalizeModel(model);
        // Example: requested power 5 with 3 points becomes min(5, 10, 2) = 2.
        var power = NormalizePower(polynomialPower, x.Count, model);
        if (power < 1)
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: степень аппроксимации должна быть >= 1");

        // targetX is checked before the loop because the logarithmic and power models take its
        // log.
        if (!IsFinite(targetX) || ((model == LogarithmicModel
                || model == PowerModel) && targetX <= 0))
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: targetX вне области определения модели");

        // Reassigned inside the loop only for the logarithmic and power models, always to the same
        // Math.Log(targetX).
        var transformedTargetX = targetX;
        var transformedX = new double[x.Count];
        var transformedY = new double[y.Count];
        for (var i = 0; i < x.Count; i++)
        {
            // A single NaN or infinite value rejects the whole evaluation.
            if (!IsFinite(x[i]) || !IsFinite(y[i]))
                return DiagnosticProcessorModelResult.Unsupported(
                    "model/polyPower: X/Y содержит нечисловые значения");

            switch (model)
            {
                case PolynomialModel:
                    transformedX[i] = x[i];
                    transformedY[i] = y[i];
                    break;

                case ExponentialModel:
                    if (y[i] <= 0)
                        return DiagnosticProcessorModelResult.Unsupported(
                            "exp model: все Y должны быть > 0");

                    transformedX[i] = x[i];
                    // y = a·e^(b·x) becomes ln y = ln a + b·x, a straight line because
                    // non-polynomial models are fitted with power 1.
                    transformedY[i] = Math.Log(y[i]);
                    break;

                case LogarithmicModel:
                    if (x[i] <= 0)
                        return DiagnosticProcessorModelResult.Unsupported(
                            "log model: все X должны быть > 0");

                    // y = a + b·ln x is linear in ln x, so only X is transformed.
                    transformedX[i] = Math.Log(x[i]);
                    transformedY[i] = y[i];
                    transformedTargetX = Math.Log(targetX);
                    break;

                case PowerModel:
                    if (x[i] <= 0 || y[i] <= 0)
                        return DiagnosticProcessorModelResult.Unsupported(
                            "power model: все X и Y должны быть > 0");

                    // y = a·x^b becomes ln y = ln a + b·ln x.
                    transformedX[i] = Math.Log(x[i]);
                    transformedY[i] = Math.Log(y[i]);
                    transformedTargetX = Math.Log(targetX);
                    break;

                default:
                    return DiagnosticProcessorModelResult.Unsupported(
                        "model/polyPower: неизвестная модель "
                        + model.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Constant Y is tested before constant X, so identical points still give a value instead
        // of the ambiguity error. For the exponential and power models Exp undoes the log, so the
        // reported coefficient is in the original Y units. The reported degree is 0.
        if (IsEffectivelyConstant(transformedY))
        {
            var constantValue = model == ExponentialModel
                || model == PowerModel
                    ? Math.Exp(transformedY[0])
                    : transformedY[0];
            if (!IsFinite(constantValue))
                return DiagnosticProcessorModelResult.Unsupported(
                    "model/polyPower: constant model дал нечисловой результат");
            var constantDescription = "model/polyPower: Constant, sourceModel="
                + GetModelName(model)
                + ", targetX="
                + targetX.ToString("G6", CultureInfo.InvariantCulture);
            return DiagnosticProcessorModelResult.Success(
                constantValue,
                "Constant",
                0,
                [constantValue],
                constantDescription);
        }

        // With every X equal and Y varying, the normal-equation matrix is singular.
        if (IsEffectivelyConstant(transformedX))
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: X не меняется, аппроксимация неоднозначна");

        // Coefficients are in ascending order: coefficients[k] multiplies x^k.
        if (!TryFitPolynomial(transformedX, transformedY, power, out var coefficients))
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: не удалось решить систему аппроксимации");

        var transformedResult = EvaluatePolynomial(coefficients, transformedTargetX);
        // Math.Log(double.MaxValue) is about 709.78, and Exp of anything larger is infinity. This
        // check gives a specific message before that happens.
        if ((model == ExponentialModel || model == PowerModel)
            && transformedResult > Math.Log(double.MaxValue))
        {
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: экспоненциальное преобразование переполняет double");
        }

        var result = model == ExponentialModel
            || model == PowerModel
                ? Math.Exp(transformedResult)
                : transformedResult;
        // Still needed, for example when a high-degree polynomial overflows at targetX.
        if (!IsFinite(result))
            return DiagnosticProcessorModelResult.Unsupported(
                "model/polyPower: результат не является конечным числом");

        var description = $"model/polyPower: {GetModelName(model)}, power={power}, "
            + $"targetX={targetX.ToString("G6", CultureInfo.InvariantCulture)}";
        return DiagnosticProcessorModelResult.Success(
            result,
            GetModelName(model),
            power,
            coefficients,
            description);
    }

    private static int NormalizeModel(int model)
        => model is PolynomialModel
            or ExponentialModel
            or LogarithmicModel
            or PowerModel
            ? model
            : PolynomialModel;

    /// <summary>
    /// A non-positive power becomes 1, and non-polynomial models are forced to 1. The result is
    /// capped at 10 and at count - 1, so there are more points than unknowns; for example, power 4
    /// with 2 points gives 1.
    /// </summary>
    private static int NormalizePower(int polynomialPower, int count, int model)
    {
        var power = polynomialPower > 0 ? polynomialPower : 1;
        if (model != PolynomialModel)
            power = 1;
        return Math.Min(Math.Min(power, MaxPolynomialPower), Math.Max(1, count - 1));
    }

    /// <summary>
    /// Builds the normal equations, matrix[r, c] = Σ x^(r+c) and rhs[r] = Σ y·x^r, whose solution
    /// a0..a_power minimizes the squared error.
    /// </summary>
    private static bool TryFitPolynomial(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        int power,
        out double[] coefficients)
    {
        var size = power + 1;
        var matrix = new double[size, size];
        var rhs = new double[size];

        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
            {
                var sum = 0d;
                for (var i = 0; i < x.Count; i++)
                    sum += Math.Pow(x[i], row + column);
                matrix[row, column] = sum;
            }

            var ySum = 0d;
            for (var i = 0; i < x.Count; i++)
                ySum += y[i] * Math.Pow(x[i], row);
            rhs[row] = ySum;
        }

        return TrySolve(matrix, rhs, out coefficients);
    }

    /// <summary>
    /// Gauss-Jordan elimination on an augmented copy, so the caller's matrix is not modified.
    /// Returns false with an empty solution when no usable pivot exists.
    /// </summary>
    private static bool TrySolve(double[,] matrix, double[] rhs, out double[] solution)
    {
        var size = rhs.Length;
        var augmented = new double[size, size + 1];
        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
                augmented[row, column] = matrix[row, column];
            augmented[row, size] = rhs[row];
        }

        for (var pivotIndex = 0; pivotIndex < size; pivotIndex++)
        {
            var best = pivotIndex;
            // Partial pivoting: the row with the largest magnitude in this column becomes the
            // pivot, to limit rounding error.
            var bestAbs = Math.Abs(augmented[pivotIndex, pivotIndex]);
            for (var row = pivotIndex + 1; row < size; row++)
            {
                var candidate = Math.Abs(augmented[row, pivotIndex]);
                if (candidate > bestAbs)
                {
                    bestAbs = candidate;
                    best = row;
                }
            }

            // The threshold is absolute, not scaled to the matrix entries.
            if (bestAbs < 1e-12)
            {
                solution = [];
                return false;
            }

            if (best != pivotIndex)
            {
                // Columns left of pivotIndex are already zero in both rows, so the swap starts at
                // pivotIndex.
                for (var column = pivotIndex; column <= size; column++)
                {
                    var tmp = augmented[pivotIndex, column];
                    augmented[pivotIndex, column] = augmented[best, column];
                    augmented[best, column] = tmp;
                }
            }

            var pivot = augmented[pivotIndex, pivotIndex];
            // Scales the pivot row so its diagonal entry is 1. After every pivot the left block is
            // the identity, and the last column holds the solution.
            for (var column = pivotIndex; column <= size; column++)
                augmented[pivotIndex, column] /= pivot;

            // Eliminates both above and below the pivot, so no back-substitution pass is needed.
            for (var row = 0; row < size; row++)
            {
                if (row == pivotIndex)
                    continue;
                var factor = augmented[row, pivotIndex];
                // Rows whose entry is already negligible are left untouched.
                if (Math.Abs(factor) < 1e-15)
                    continue;
                for (var column = pivotIndex; column <= size; column++)
                    augmented[row, column] -= factor * augmented[pivotIndex, column];
            }
        }

        solution = new double[size];
        for (var row = 0; row < size; row++)
            solution[row] = augmented[row, size];
        return true;
    }

    private static double EvaluatePolynomial(
        IReadOnlyList<double> coefficients, double x)
    {
        var result = 0d;
        // Horner's rule from the highest coefficient down. For [1, 2, 3] at x = 2 it computes 3,
        // then 3·2+2 = 8, then 8·2+1 = 17, which equals 1 + 2·2 + 3·4.
        for (var i = coefficients.Count - 1; i >= 0; i--)
            result = result * x + coefficients[i];
        return result;
    }

    /// <summary>
    /// Any code outside the three named models is reported as Polynomial.
    /// </summary>
    private static string GetModelName(int model)
        => model switch
        {
            ExponentialModel => "Exponential",
            LogarithmicModel => "Logarithmic",
            PowerModel => "Power",
            _ => "Polynomial",
        };

    /// <summary>
    /// Compares every value with the first, using a tolerance of 1e-10 times max(1, |first|,
    /// |value|). For magnitudes below 1 this is an absolute 1e-10. Example: 1000 and 1000.00000005
    /// differ by 5e-8, which is under 1e-7, so they count as equal.
    /// </summary>
    private static bool IsEffectivelyConstant(IReadOnlyList<double> values)
    {
        if (values.Count <= 1)
            return true;
        var first = values[0];
        for (var i = 1; i < values.Count; i++)
        {
            var scale = Math.Max(1d, Math.Max(Math.Abs(first), Math.Abs(values[i])));
            if (Math.Abs(values[i] - first) > 1e-10 * scale)
                return false;
        }
        return true;
    }

    /// <summary>
    /// True only for ordinary numbers: false for NaN and both infinities.
    /// </summary>
    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
