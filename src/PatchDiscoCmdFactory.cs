/*
 * Exposes one shared PatchDiscoveryCommand in two roles: as the command this factory hands out and
 * as the patch-history asset collector. The static field creates the single instance when the
 * class is first used. Its private constructor registers that instance with AssetDiscoFactory, so
 * registration happens once and only after something touches the class.
 */
using com.branovik.agent.framework.AssetDiscovery;

namespace WSUSManager
{
    /// <summary>
    /// patch discovery cmd factory
    /// </summary>
    public class PatchDiscoCmdFactory : ICommandFactory<WsusCommand>, IAssetCollectorBuilder
    {
        /// <summary>
        /// Get Pach DiscoCmdFactory Instance
        /// </summary>
        public static PatchDiscoCmdFactory Instance
        {
            get
            {
                return _PatchAssetFactory;
            }
        }

        #region ICommandFactory Members

        /// <summary>
        /// Make command
        /// </summary>
        /// <returns>PatchDiscoveryCommand</returns>
        public WsusCommand MakeCommand()
        {
            // Every call returns the same command object created in the constructor, not a new
            // one; it is also the object BuildAssetCollector returns.
            return _PatchDiscoCommand;
        }

        #endregion

        #region Ctor


        private PatchDiscoCmdFactory()
        {
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(this);
            _PatchDiscoCommand = new PatchDiscoveryCommand();
            
        }

        #endregion
        private PatchDiscoveryCommand _PatchDiscoCommand;

        
        static private PatchDiscoCmdFactory _PatchAssetFactory = new PatchDiscoCmdFactory();

        #region IAssetCollectorBuilder Members

        public IAssetCollector BuildAssetCollector()
        {
            // The collector is the command itself, so the asset discovery side and the command
            // queue work on one shared object.
            return _PatchDiscoCommand;
        }

        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get
            {
                return AssetDiscoFactory.AssetCollectorType.PATCHHISTORY;
            }
        }

        #endregion
    }
}
