using com.branovik.agent.framework.util;

namespace WSUSManager
{
    /// <summary>
    /// Command Factory interface
    /// </summary>
    /// <typeparam name="T">SemiSynchCommand</typeparam>
    public interface ICommandFactory<T> where T : SemiSynchCommand
    {
        /// <summary>
        /// Implementations may return null (GroupConfigCmdFactory) or a shared instance (the patch
        /// factories).
        /// </summary>
        T MakeCommand();
    }
}
