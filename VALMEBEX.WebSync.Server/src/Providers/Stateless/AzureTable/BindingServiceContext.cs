/*
 * Table context that stores BindingEntity rows in the table named BindingTable.
 */
namespace VALMEBEX.WebSync.Server.Providers.Stateless.AzureTable
{
  internal class BindingServiceContext : VALMEBEX.WebSync.Server.Providers.AzureTable.WebSyncServiceContext<BindingEntity>
  {
    public BindingServiceContext(string baseAddress, Microsoft.WindowsAzure.StorageCredentials credentials)
      : base(baseAddress, credentials)
    {
    }

    public override string TableName
    {
      get { return "BindingTable"; }
    }
  }
}
