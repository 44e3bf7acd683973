using log4net;

namespace AccessUtils
{
    /// <summary>
    /// Shared utilities; Log is log4net's, configured by the caller
    /// </summary>
    public class AccessUtils
    {
        /// <summary>
        /// Writes nothing until the caller configures log4net.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger(typeof(AccessUtils));
    }
}
