namespace Recar2
{
    /// <summary>
    /// Сведения о запущенной вручную видеозаписи.
    /// </summary>
    public interface IManualVideoRecordInfo
    {
    }
}
