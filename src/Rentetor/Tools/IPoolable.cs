namespace Rentetor.Tools
{
    /// <summary>
    /// An object kept for reuse by StaticPooler: Prepare is called when it is handed out,
    /// ResetElement when it is given back.
    /// </summary>
    public interface IPoolable
    {
        void Prepare();
        void ResetElement();
    }
}
