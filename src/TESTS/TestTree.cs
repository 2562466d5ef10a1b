/*
 * Builds an in-memory patch tree for tests from a fixed list of colon-separated paths, each listed
 * from ancestor to descendant. A name starting with "G" becomes a group, one starting with "C"
 * becomes a computer, and any other name gets no node. The tree keeps one node per distinct name.
 * Each group finds its parent, child groups and child computers by rescanning the paths for
 * neighbouring names, then resolves those names through the tree.
 */
using System;
using System.Collections.Generic;
using WSUSManager;

namespace WSUSManager.TESTS
{
    class TestTree : PatchTree
    {
        public TestTree():base(null)
        {
            this.m_Root = new TestGroup("G1", this);
        }
        /// <summary>
        /// Only neighbouring names are related, so "G2:G4:C1" makes G4 a child group of G2 and C1 a
        /// child computer of G4; a name in several paths collects children from each.
        /// </summary>
        public static string[] Branches = new string[] { "All Computers:Unassigned Computers:G1:G2:Group3:C1",
                                                  "G1:Computer34",
                                                  "Group3:C2",
                                                  "G2:G4:C1",
                                                  "G2:C6",
                                                  "G4:C4",
                                                  "G4:C6",
                                                  "G1:G5:Computer12",
                                                  "G1:Group9:Comp7",
                                                  "Group9:Comp2",
                                                  "G1:G7:C10",
                                                  "G1:G7:C2"
                                                };

        protected override Dictionary<string, GroupNode> PopulateGroups()
        {
            Dictionary<string, GroupNode> nodes = new Dictionary<string, GroupNode>();
            foreach (string branch in TestTree.Branches)
            {
                foreach (string groupname in branch.Split(':'))
                {
                    // ContainsKey keeps one node per name: G1 appears in many paths but is added
                    // once, and "Group3" and "Group9" also start with "G" and become groups.
                    if (groupname.StartsWith("G") && !nodes.ContainsKey(groupname))
                    {
                        nodes.Add(groupname, new TestGroup(groupname, this));
                    }
                }
            }
            return nodes;
        }

        protected override Dictionary<string, ComputerNode> PopulateComputers()
        {
            Dictionary<string, ComputerNode> nodes = new Dictionary<string, ComputerNode>();
            foreach (string branch in TestTree.Branches)
            {
                foreach (string groupname in branch.Split(':'))
                {
                    // Likewise "Computer34" and "Comp7" count as computers, while "All Computers"
                    // and "Unassigned Computers" start with neither letter and get no node.
                    if (groupname.StartsWith("C") && !nodes.ContainsKey(groupname))
                    {
                        nodes.Add(groupname, new TestComputer(groupname));
                    }
                }
            }
            return nodes;
        }
    }

    class TestComputer : ComputerNode
    {
        public TestComputer(string name):base(name)
        {
        }

        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveFromParent(GroupNode parent)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    class TestGroup : GroupNode
    {
        private TestTree _Tree;
        public TestGroup(string name, TestTree tree)
            : base(name)
        {
            _Tree = tree;
        }

        public override IEnumerable<ComputerNode> GetChildComputers()
        {
            foreach (string branch in TestTree.Branches)
            {
                string[] names =   branch.Split(':');
                for (int i = 0; i < names.Length - 1; i++)
                {
                    // For G4 this yields C1 from "G2:G4:C1", then C4 and C6 from their own paths.
                    if (names[i] == m_Name && names[i+1].StartsWith("C"))
                        yield return _Tree.GetComputer(names[i+1]);
                        
                }
            }
        }

        public override IEnumerable<GroupNode> GetChildGroups()
        {
            foreach (string branch in TestTree.Branches)
            {
                string[] names = branch.Split(':');
                for (int i = 0; i < names.Length - 1; i++)
                {
                    // Each occurrence is yielded, so G1 gives G2, G5, Group9, G7 and G7 again,
                    // because two paths start with "G1:G7".
                    if (names[i] == m_Name && names[i+1].StartsWith("G"))
                        yield return _Tree.GetGroup(names[i+1]);
                }
            }
        }

        public override GroupNode GetParent()
        {
            foreach(string branch in TestTree.Branches)
            {
                string[] names = branch.Split(':');
                // Starting at index 1 means the first name of a path gets no parent from that
                // path; the first path that has the name later decides, so G4 gets G2 from
                // "G2:G4:C1", and a name never found past a path's start returns null.
                for(int i=1; i< names.Length;i++)
                {
                    if (names[i] == m_Name)
                        return _Tree.GetGroup(names[i-1]);
                }
            }
            return null;
        }

        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
