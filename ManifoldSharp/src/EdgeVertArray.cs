/*
 * Stores seven ints inline inside the struct, so no separate heap array is allocated.
 */
using System.Runtime.CompilerServices;

namespace ManifoldSharp;

[InlineArray(7)] internal struct EdgeVertArray { private int element0; }
