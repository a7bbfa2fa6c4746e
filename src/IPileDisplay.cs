/*
 * Contract for a pile visual redrawn from stored count and capacity.
 */
using System;

namespace VanillaPilePlus
{
    internal interface IPileDisplay : IDisposable { void Refresh(int stored, int capacity); }
}
