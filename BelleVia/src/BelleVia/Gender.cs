namespace BelleVia
{
    /// <summary>
    /// The gender the face service reports; the member names are lower case because
    /// Faces.PredictGender parses the service's text into them.
    /// </summary>
    public enum Gender
    {
        male,
        female,
        unknown
    }
}
