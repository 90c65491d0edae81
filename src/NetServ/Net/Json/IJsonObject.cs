/*
 * Marker interface for JSON object values; it adds nothing to IJsonType.
 */
using System;

namespace NetServ.Net.Json
{
    public interface IJsonObject : IJsonType
    {
    }
}
