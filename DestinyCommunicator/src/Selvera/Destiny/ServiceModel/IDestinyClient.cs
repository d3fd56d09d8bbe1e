/*
 * Pairs each service contract with IClientChannel so one proxy object can call the operations and
 * also be opened, closed or disposed.
 */
using System.ServiceModel;

namespace Selvera.Destiny.ServiceModel
{
    public interface IDestinyServiceChannel : IDestinyService, IClientChannel
    {}

    public interface IDestinyServiceExChannel : IDestinyServiceEx, IClientChannel
    { }

    
}
