/*
 * Table row for one binding: the partition key holds the encoded domain key, so bindings of one
 * domain share a partition, and each newly constructed entity gets a fresh GUID as its row key.
 */
using Microsoft.WindowsAzure.StorageClient;
using VALMEBEX.WebSync.Server.Providers.AzureTable;

namespace VALMEBEX.WebSync.Server.Providers.Stateless.AzureTable
{
  internal class BindingEntity : TableServiceEntity
  {
    public override string PartitionKey { get; set; }

    public override string RowKey { get; set; }

    /// <summary>
    /// Reads and writes go through Encoder, so DomainKey and PartitionKey hold different forms of
    /// the same value.
    /// </summary>
    internal string DomainKey
    {
      get { return Encoder.Decode(PartitionKey); }
      set { PartitionKey = Encoder.Encode(value); }
    }

    public string ClientId { get; set; }

    public string Key { get; set; }

    public bool Private { get; set; }

    public string ValueJson { get; set; }

    public BindingEntity()
      : base()
    {
      RowKey = System.Guid.NewGuid().ToString();
    }
  }
}
