namespace Values
{
    public static class FloatValueExtensions
    {
        /// <summary>
        /// 0 when the asset is null or destroyed.
        /// </summary>
        public static float SafeGetValue(this FloatValue value) => value == null ? 0f : value.Value;
    }
}
