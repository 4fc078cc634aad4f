// Stand-in for Platforms.VSSManager.VSSSnapshotManager, the Windows Volume Shadow Copy snapshot
// manager. Volume snapshots do not exist here (Platform.vssNeeded is false off Windows), so no
// snapshot is ever made: disposing one does nothing and the creating event is never raised.
namespace Platforms.VSSManager
{
    public class VSSSnapshotManager
    {
        public delegate void CreatingVssSnapshtDelegate();
        public event CreatingVssSnapshtDelegate CreatingVssSnapshtEvent;

        public VSSSnapshotManager(JalteTra.Logger oLogger)
        {
        }

        public void DisposeSnapshot()
        {
        }
    }
}
