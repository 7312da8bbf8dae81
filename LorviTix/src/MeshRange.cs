/*
 * Holds four public integer fields, First, Count, InstFirst and InstCount, with no logic.
 */
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;
using OpenTK.Mathematics;
namespace LorviTix;
public sealed class MeshRange { public int First, Count, InstFirst, InstCount; }
