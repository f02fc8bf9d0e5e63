using Rug.Loading;
using Rug.Osc.Namespaces;
using System;
using System.Collections.Generic;

namespace OscNode
{
    /// <summary>
    /// If an object implements IListSource it signals that the object maintains an update collection of items. 
    /// The items may or may not match the object type name.
    /// </summary>
    /// <typeparam name="T">The element type of the listsource, should also match the element type of the list</typeparam>
    public interface IListSource<T> : IObject, INamespaceObject, ILoadable
    {
        /// <summary>
        /// Returns the contents of the ListSource as a list
        /// </summary>
        List<T> List { get; }

        /// <summary>
        /// Called when the list has been updated
        /// </summary>
        event EventHandler ListUpdated;
    }

}
