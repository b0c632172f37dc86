namespace Unity.SelfHostWebApiOwin
{
    /// <summary>
    /// A controller whose session SessionFilterAttribute fills before the action runs.
    /// </summary>
    public interface ISession
    {
        SessionClass Session { get; set; }
    }
}
