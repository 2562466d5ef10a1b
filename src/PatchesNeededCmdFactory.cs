/*
 * Exposes one shared PatchesNeededCommand in two roles: as the command this factory hands out and
 * as the patch-needed asset collector. The static field builds the only instance when the class is
 * first used. The private constructor registers that instance with AssetDiscoFactory, so
 * registration happens exactly once.
 */
using com.branovik.agent.framework.AssetDiscovery;

namespace WSUSManager
{
    /// <summary>
    /// path needed command factory
    /// </summary>
    public class PatchesNeededCmdFactory : ICommandFactory<WsusCommand>, IAssetCollectorBuilder
    {
        /// <summary>
        /// Get PatchesNeededCmdFactory Instance
        /// </summary>
        public static PatchesNeededCmdFactory Instance
        {
            get
            {
                return _PatchesNeededFactory;
            }
        }

        #region ICommandFactory Members

        /// <summary>
        /// Make command
        /// </summary>
        /// <returns>PatchesNeededCommand</returns>
        public WsusCommand MakeCommand()
        {
            // Every call returns the single command built in the constructor; BuildAssetCollector
            // hands out that same object.
            return _PatchNeededCmd;
        }

        #endregion
      
        #region Ctor

        private PatchesNeededCmdFactory()
        {
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(this);
            _PatchNeededCmd = new PatchesNeededCommand();

        }

        #endregion
        private PatchesNeededCommand _PatchNeededCmd;

        static private PatchesNeededCmdFactory _PatchesNeededFactory = new PatchesNeededCmdFactory();


        #region IAssetCollectorBuilder Members

        public IAssetCollector BuildAssetCollector()
        {
            // The collector is the command itself, so both consumers share its state.
            return _PatchNeededCmd;
        }

        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get
            {
                return AssetDiscoFactory.AssetCollectorType.PATCHNEEDED;
            }
        }

        #endregion
    }
}
