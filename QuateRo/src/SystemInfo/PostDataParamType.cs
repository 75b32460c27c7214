namespace QuateRo.SystemInfo
{
  /// <summary>
  /// The kind of a part of a <see cref="PostData"/> upload.
  /// </summary>
  public enum PostDataParamType
  {
    Field,
    File,
  }
}
