/// <summary>
/// Holds an inches value split into whole inches plus a fraction, with the rounding error left
/// over. It also gives the decimal value, a tolerance check on that error, and short text such as
/// "3 1/8", "1/8" or "3".
/// </summary>
public struct ImperialFraction
{
    public int whole;
    public int numerator;
    public int denominator;
    public float errorInches;

    public float ValueInches()
    {
        return whole + (denominator > 0 ? (float)numerator / denominator : 0f);
    }

    public bool IsExact(float toleranceInches)
    {
        return (errorInches < 0 ? -errorInches : errorInches) <= toleranceInches;
    }

    public string ToShortString()
    {
        if (numerator <= 0) return whole.ToString();
        if (whole <= 0) return numerator + "/" + denominator;
        return whole + " " + numerator + "/" + denominator;
    }
}
