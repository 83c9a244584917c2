namespace Utils
{
    /// <summary>Vendor (organisation) names from the MAC vendor list.</summary>
    public static class DialogTokenConfigToken
    {
        /// <summary>The name without surrounding blanks.</summary>
        public static string JoinDisk(string organization)
        {
            return organization.Trim();
        }
    }
}
