namespace ClickOnceUtility.ViewModel
{
    /// <summary>
    /// What is set up, and where it comes from.
    /// </summary>
    public class NameFromViewModel
    {
        public string Name { get; set; }
        public string From { get; set; }
    }
}
