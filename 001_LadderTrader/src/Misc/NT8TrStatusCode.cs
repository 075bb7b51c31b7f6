namespace LadderTrader.Misc
{
    /// <summary>
    /// Status codes of the licensing service's key portal; each holds its number.
    /// </summary>
    public static class NT8TrStatusCode
    {
        public const string ERROR_200 = "200";
        public const string ERROR_201 = "201";
        public const string ERROR_202 = "202";
        public const string ERROR_203 = "203";
        public const string ERROR_204 = "204";
        public const string ERROR_205 = "205";
        public const string ERROR_206 = "206";
        public const string ERROR_207 = "207";
        public const string ERROR_208 = "208";
        public const string ERROR_209 = "209";
    }
}
