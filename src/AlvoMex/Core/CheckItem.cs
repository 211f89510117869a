namespace AlvoMex.Core
{
    // One row of a status check: title, detail and level.
    public class CheckItem
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public CheckLevel Level { get; set; }

        /// <summary>
        /// All three values are stored as given; null title or detail is not rejected.
        /// </summary>
        public CheckItem(string t, string d, CheckLevel l) { Title = t; Detail = d; Level = l; }
    }
}
