using System.Text.Json;
using JalteRo.Core.Internal;
namespace JalteRo.Core.Hpdb;

/// <summary>Komponen alamat hasil geocoding.</summary>
public sealed record HpdbAddress(
    string Road,
    string Subdistrict,
    string District,
    string City,
    string Province,
    string PostalCode);
