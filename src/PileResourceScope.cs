/*
 * Keeps a per-thread stack of flag scopes. Creating a scope pushes it and makes its flags current,
 * and ExcludePiles and BlockPileAccess read the innermost live scope, giving false when there is
 * none.
 */
using System;

namespace VanillaPilePlus
{
    internal sealed class PileResourceScope : IDisposable
    {
        [ThreadStatic] private static PileResourceScope _current;
        private readonly PileResourceScope _previous;
        private readonly bool _exclude;
        private readonly bool _blockAccess;
        private bool _disposed;

        internal static bool ExcludePiles => _current?._exclude == true;
        internal static bool BlockPileAccess => _current?._blockAccess == true;

        internal PileResourceScope(bool exclude) : this(exclude, false)
        {
        }

        internal PileResourceScope(bool exclude, bool blockAccess)
        {
            _previous = _current;
            _exclude = exclude;
            _blockAccess = blockAccess;
            _current = this;
        }

        /// <summary>
        /// A scope disposed out of order stays linked until every scope above it is disposed, and
        /// then they pop together.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            while (_current?._disposed == true) _current = _current._previous;
        }
    }
}
