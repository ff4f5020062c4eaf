// Stand-in for the home-automation server's logic-node SDK (not served by any registry):
// the base class that the host creates nodes from.
using LogicModule.ObjectModel;

namespace LogicModule.Nodes.Helpers
{
    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        /// <summary>Called by the host after it has written inputs or parameters.</summary>
        public abstract void Execute();
    }
}
