/*
 * Holds one region's code, parent link, level, name and optional coordinates.
 */
namespace FenneVel.Windows;

internal sealed record CompanionRegion(string Code,string ParentCode,int Level,string Name,double? Latitude,double? Longitude);
