/*
 * Contract for a step that changes database structure when Update is called.
 */
namespace QuadeTia.SQLSynchronizer.Client.Core.StructureUpdaters
{
    interface IStructureUpdater
    {
        void Update();
    }
}
