using System;
using System.Collections.Generic;
using com.branovik.agent.framework.serverproxy;

namespace WSUSManager
{
    /// <summary>
    /// Root of the DMS tree built from a central-server T_Config. It has no parent and no computers
    /// of its own; every top-level entry becomes an SO child.
    /// </summary>
    internal class SystemNode : GroupNode
    {
        /// <summary>
        /// Create a fake TConfig for testing purpose only.
        /// </summary>
        public static T_Config getFakeTConfig()
        {
            // The fake tree is System > (So1 > Customer1 > (folder1, Folder2 > subFolder1,
            // computer "Debug XP Zero")), So2. So2 has no children, which exercises the
            // empty-branch case.
            T_Config tSystem = new T_Config();

            tSystem.key1 = "SYSTEM";
            tSystem.values = new string[1] { "System" };
            //Second SO group
            T_Config tSO2 = new T_Config();
            tSO2.key1 = "computergroup_SO";
            tSO2.values = new string[1] { "So2" };
            //First SO group
            T_Config tSO1 = new T_Config();
            tSO1.key1 = "computergroup_SO";
            tSO1.values = new string[1] { "So1" };

            //First TConfig contains two sos.
            tSystem.complexValues = new T_Config[2] { tSO1, tSO2 };


            //THIRD LEVEL
            //Customer. It will be added into the first SO.
            T_Config tCustomer = new T_Config();
            tCustomer.key1 = "computergroup_CUSTOMER";
            tCustomer.values = new string[1] { "Customer1" };

            //Add customer to the second level.
            tSO1.complexValues = new T_Config[1] { tCustomer };

            //Fourth level
            //Folder1. It will be added inside the Customer.
            T_Config tFolder1 = new T_Config();
            tFolder1.key1 = "computergroup_FOLDER";
            tFolder1.values = new string[1] { "folder1" };

            //Fourth level
            //Folder2. It will be added inside the Customer.
            T_Config tFolder2 = new T_Config();
            tFolder2.key1 = "computergroup_FOLDER";
            tFolder2.values = new string[1] { "Folder2" };

            //Fifth level
            //SubFolder1. It will be added inside the Folder2.
            T_Config tSubfolder1 = new T_Config();
            tSubfolder1.key1 = "computergroup_FOLDER";
            tSubfolder1.values = new string[1] { "subFolder1" };

            //Add the subFolder1 to the folder2
            tFolder2.complexValues = new T_Config[1] { tSubfolder1 };

            //computer. It will be added inside the Customer.
            //computer must be in the last level
            T_Config tcomputer = new T_Config();
            tcomputer.key1 = "computer";
            tcomputer.values = new string[1] { "Debug XP Zero" };

            tCustomer.complexValues = new T_Config[3] { tFolder1, tFolder2, tcomputer };

            return tSystem;
        }

        /// <summary>
        /// Constructor. Populate the tree
        /// </summary>
        public SystemNode(string name, T_Config cfg)
            : base(name)
        {
            // The whole tree is built in the constructor. A malformed config therefore throws out
            // of construction rather than leaving a partial SystemNode.
            this.Populate(cfg);
        }

        /// <summary>
        /// The type of tree group
        /// </summary>
        public enum GroupType
        {
            SO,      //Means service organisation
            CUSTOMER,
            FOLDER,      //Means MonitoredEntityGroup
            COMPUTER     //Means MonitoredEntity
        }

        public List<GroupNode> children = new List<GroupNode>();

        /// <summary>
        /// Holds the name of the most recent customer seen in the depth-first walk. Folder names
        /// are prefixed with it, so it must be set before that customer's folders are visited.
        /// </summary>
        private string _currentCustomerName = "";

        /// <summary>
        /// This method gets the parent DMS group of the current group 
        /// </summary>
        public override GroupNode GetParent()
        {
            return null;
        }

        public override IEnumerable<GroupNode> GetChildGroups()
        {
            return this.children;
        }

        public override IEnumerable<ComputerNode> GetChildComputers()
        {
            return new List<ComputerNode>();
        }

        public override void Remove()
        {
            // Throws unconditionally. Callers must not try to remove the root.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// At the system creation, create all the nodes of the tree
        /// Called in the Constructor. Never called by an other class
        /// </summary>
        private void Populate(T_Config cfg)
        {
            DMSNode monitoringGroup;
            // Every top-level entry is treated as an SO whatever its key1. A null complexValues
            // throws here, and an entry with an empty values array throws on values[0].
            T_Config[] complexCfg = cfg.complexValues;

            if (WsusCommandsManager.Logger.IsDebugEnabled)
            {
                WsusCommandsManager.Logger.Debug("============ Start building the DMS tree ==============");
            }
            for (int i = 0; i < complexCfg.Length; i++)
            {
                monitoringGroup = new DMSNode(complexCfg[i].values[0], GroupType.SO, this);
                this.children.Add(monitoringGroup);

                if (WsusCommandsManager.Logger.IsDebugEnabled)
                {
                    WsusCommandsManager.Logger.Debug("       -> SO Added : " + monitoringGroup.Name);
                }

                //Call the method recursively with the next level tConfig
                WalkDirectoryTree(complexCfg[i], monitoringGroup);
            }
        }

        /// <summary>
        /// A Tconfig is in fact a tree structure that represents all the system. 
        /// Here, we create a DMS tree with all the groups delivered by the FM tconfig. 
        /// Each group also stores the name of one the parent of the customer it belongs.
        /// Let's say the tconfig provides us with Customer1 that belongs to SO1.
        /// To implement the creation of the set of patch group, we need a link to customer1 and SO1 everywhere in the tree
        /// This install with the currentCustomerName
        /// </summary>
        /// <param name="root">Structure that contain the tconfig representing a level of the tree</param>
        /// <param name="parent">The node above the node to process</param>
        private void WalkDirectoryTree(T_Config root, TreeNode parent)
        {
            // Holds the node created for the current entry. An entry whose key1 matches no known
            // type leaves it at parent, so its children are attached there.
            TreeNode current = null;
            DMSNode customerNode;
            DMSNode folderNode;
            DMSNode monitoringGroup;

            if (root == null)
            {
                return;
            }
            T_Config[] complexCfg = root.complexValues;
            // A null or empty complexValues marks a leaf. This is the only point where recursion
            // stops, apart from a null root.
            if ((complexCfg == null) || ((complexCfg.Length == 0)))
            {
                //Leaf of the tree, we have finished recursion
                return;
            }

            for (int i = 0; i < complexCfg.Length; i++)
            {
                current = parent;
                // Keys are matched case-insensitively against upper-case constants. The ToUpper
                // call throws if key1 is null.
                if (complexCfg[i].key1.ToUpper().CompareTo("COMPUTERGROUP_CUSTOMER") == 0)
                {
                    // A new customer, add him to the previous parent. Else, it is a new tree
                    customerNode = new DMSNode(complexCfg[i].values[0], GroupType.CUSTOMER, (GroupNode)parent);
                    // With a null parent the node is created but attached nowhere. Its own subtree
                    // is still built underneath it.
                    if (parent != null)
                    {
                        // The cast requires parent to be a DMSNode. A customer under a DeviceNode
                        // makes this cast throw.
                        DMSNode parentNode = (DMSNode)parent;
                        parentNode.children.Add(customerNode);
                        
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.Debug("       ->>>>> Customer Added : " + customerNode.Name + " parent=" + parent.Name);
                        }
                    }

                    current = customerNode;
                    //for the other groups
                    this._currentCustomerName = customerNode.Name;
                }
                else if (complexCfg[i].key1.ToUpper().CompareTo("COMPUTERGROUP_FOLDER") == 0)
                {
                    //Make a unique name
                    string uniqueName = this._currentCustomerName + "%" + complexCfg[i].values[0];

                    folderNode = new DMSNode(uniqueName, GroupType.FOLDER, (GroupNode)parent);
                    if (parent != null)
                    {
                        DMSNode parentNode = (DMSNode)parent;
                        parentNode.children.Add(folderNode);
                        
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.Debug("       ->>>>>>>>>>>> Folder Added : " + folderNode.Name + " parent=" + parent.Name);
                        }
                    }
                    current = folderNode;
                }
                else if (complexCfg[i].key1.ToUpper().CompareTo("COMPUTERGROUP_SO") == 0)
                {
                    monitoringGroup = new DMSNode(complexCfg[i].values[0], GroupType.SO, (GroupNode)parent);
                    if (parent != null)
                    {
                        DMSNode parentNode = (DMSNode)parent;
                        parentNode.children.Add(monitoringGroup);
                        
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.Debug("       -> ComputerGroup_SO Added : " + monitoringGroup.Name + " parent=" + parent.Name);
                        }
                    }
                    current = monitoringGroup;
                }
                else if (complexCfg[i].key1.ToUpper().CompareTo("COMPUTER") == 0)
                {
                    DeviceNode device = new DeviceNode(complexCfg[i].values[0], GroupType.COMPUTER, (GroupNode)parent);
                    if (parent != null)
                    {
                        DMSNode parentNode = (DMSNode)parent;
                        // Computers go into the parent's devices list rather than children, which
                        // keeps them apart from the group hierarchy.
                        parentNode.devices.Add(device);
                        
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.Debug("       ->>>>>>>>>>>>>>>>>>>>> Computer Added : " + device.Name + " parent=" + parent.Name);
                        }
                    }
                    current = device;
                }

                //Call the method recursively with the next level tConfig
                WalkDirectoryTree(complexCfg[i], current);
            }
        }

        /// <summary>
        /// Console application start here for debug.
        /// </summary>
        public static void MyMain(string[] args)
        {
            // Builds the fake tree only so that construction can be stepped through with debug
            // logging. The result is discarded.
            SystemNode myTreeSystem = new SystemNode("System", SystemNode.getFakeTConfig());
        }
    }
}
