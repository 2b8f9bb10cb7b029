/*
 * Contract for a cache of DynamicProxy wrappers around SqlComponent objects, looked up and removed
 * by component id string.
 */
using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

public interface IComponentProxyCache
{
    DynamicProxy<SqlComponent> GetOrCreate(SqlComponent component);
    DynamicProxy<SqlComponent> TryGet(string componentId);
    void Remove(string componentId);
    void Clear();
    int Count { get; }
}
