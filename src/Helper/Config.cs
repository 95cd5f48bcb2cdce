namespace GCUServicePlugin.Helper
{
    public class Config
    {
        /// <summary>
        /// Success is zero and every failure is negative; callers receive these values as plain
        /// ints.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0, // 成功
            InvalidParameter = -1, //无效参数
            ConfigureFailed = -2, //配置逗逗伙伴失败
            NetworkFailed = -3, //网络配置失败
            DiskSpaceNotEnough = -4, //磁盘空间不足
            UnsupportedOS = -5, //不支持的操作系统
            MSiServiceDisable = -6, //windows installer 服务已关闭，请先开启再重试
            PackageDownloadFailed = -7, //安装包下载失败
            InstallEnvFailed = -8,//安装运行环境失败
            EnvDownloadFailed = -9, //运行环境包下载失败
            RunAppFailed = -10, //运行应用失败
        }    

}
}
