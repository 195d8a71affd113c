/*
 * Lists two compile target types: C51 (0) and ARM (1).
 */
using BaseLib;

namespace HttpClient
{
    #region 版本升级模块 - 领域模型
    public enum COMPILETYPE
    {
        C51=0,
        ARM=1
    }
    #endregion
}
