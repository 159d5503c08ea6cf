// Stand-in of the host SDK (not the host's code): the host's entity data storage service, as a service type a
// node can ask ProcessingServices.Get for (no member is called).
namespace Thermo.Magellan.BL.Processing
{
    public partial interface IEntityDataStorageService
    {
    }
}
