namespace EldeTia.Client.Services.Interfaces;

public interface IRecentlyUsedDeployFileService : IRecentlyUsedItemsService
{
}
