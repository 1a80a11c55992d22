/*
 * Generic Azure table-storage context for one entity type: subclasses name the table, and this
 * base supplies creation, querying, insert, update and delete against it. Every entity read from
 * the service resolves to T, and calls are retried up to three times, a second apart. Insert,
 * Update and Delete only stage changes unless saveChanges is true, in which case Save sends them
 * individually; callers that stage several can later call Save(true) to send them as one batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.WindowsAzure.StorageClient;

namespace VALMEBEX.WebSync.Server.Providers.AzureTable
{
  internal abstract class WebSyncServiceContext<T> : TableServiceContext where T : TableServiceEntity
  {
    public abstract string TableName { get; }

    public WebSyncServiceContext(string baseAddress, Microsoft.WindowsAzure.StorageCredentials credentials)
      : base(baseAddress, credentials)
    {
      ResolveType = ResolveEntityType;
      RetryPolicy = RetryPolicies.Retry(3, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// The name from the service is ignored; every row in this table maps to T.
    /// </summary>
    public Type ResolveEntityType(string name)
    {
      return typeof(T);
    }

    public bool CreateIfNotExist()
    {
      CloudTableClient tableStorage = new CloudTableClient(BaseUri.ToString(), StorageCredentials);
      return tableStorage.CreateTableIfNotExist(TableName);
    }

    public IQueryable<T> Table
    {
      get { return CreateQuery<T>(TableName); }
    }

    public T First(Expression<Func<T, bool>> where)
    {
      // The whole matching result is fetched before the first entry is taken; no match returns
      // null instead of throwing.
      var list = Table.Where(where).AsTableServiceQuery().ToList();
      if (list.Count == 0)
        return null;
      return list.First();
    }

    public List<T> SelectAll()
    {
      return Select(null);
    }

    public List<T> Select(Expression<Func<T, bool>> where)
    {
      var pe = Table;
      var typeParam = Expression.Parameter(typeof(T), "entity");
      var exp = Expression.Lambda<Func<T, T>>(typeParam, typeParam);
      // Queryable.Select() is necessary to prevent invalid request on cast to DE for Silverlight
      var core = System.Linq.Queryable.Select(pe, exp);
      if(where != null)
        core = System.Linq.Queryable.Where(core, where);
      var query = core.AsTableServiceQuery();
      return query.Execute().ToList();
    }

    public void Delete(T entity, bool saveChanges)
    {
      // Detaching and then attaching with the "*" ETag lets an entity this context did not load be
      // deleted, and makes the delete unconditional against changes made elsewhere.
      Detach(entity);
      AttachTo(TableName, entity, "*");
      DeleteObject(entity);

      if (saveChanges)
        Save(false);
    }

    public void Insert(T entity, bool saveChanges)
    {
      AddObject(TableName, entity);

      if (saveChanges)
        Save(false);
    }

    public void Update(T entity, bool saveChanges)
    {
      // Same detach-and-attach step as Delete, so the update overwrites the stored row regardless
      // of its current ETag.
      Detach(entity);
      AttachTo(TableName, entity, "*");
      UpdateObject(entity);

      if (saveChanges)
        Save(false);
    }

    public void Save(bool batch)
    {
      if (batch)
        SaveChanges(SaveChangesOptions.Batch);
      else
        SaveChanges();
    }
  }
}
