/*
 * Byte-sized constants and the blend descriptor that Tabs fills in for the native AlphaBlend call
 * when it highlights and fades tab pictures.
 */
namespace AlphaExample
{
    #region SourceConstantAlpha
    public enum SourceConstantAlpha : byte
    {
        Transparent = 0,
        Opaque = 255
    }
    #endregion

    #region BlendOperation
    public enum BlendOperation : byte
    {
        AC_SRC_OVER = 0x00
    }
    #endregion

    #region BlendFlags
    public enum BlendFlags : byte
    {
        Zero = 0x00
    }
    #endregion

    #region AlphaFormat
    public enum AlphaFormat : byte
    {
        AC_SRC_ALPHA = 0x01
    }
    #endregion

    #region BlendFunction
    /// <summary>
    /// Four bytes in the order the native blend function reads them; SourceConstantAlpha runs from
    /// 0, fully transparent, to 255, opaque.
    /// </summary>
    public struct BlendFunction
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }
    #endregion


}
