/*
 * Define the two results a layout position returns. One is the size a cell asks for, with the
 * state after it. The other is the rectangle it gets, with the state for the next sibling and the
 * state its children start from. Both are mutable structs, so setting a property changes only that
 * copy.
 */
using System;

namespace Skybound.Responsive.Layout {
    public struct LayoutBoundsRequest {
        private Rect32 _Bounds;
        private LayoutState _FollowingSiblingState;
        private LayoutState _FirstChildState;
        public LayoutBoundsRequest(Rect32 bounds, LayoutState followingSiblingState, LayoutState firstChildState) {
            _Bounds = bounds;
            _FollowingSiblingState = followingSiblingState;
            _FirstChildState = firstChildState;
        }

        public Rect32 Bounds { get { return _Bounds; } set { _Bounds = value; } }
        public LayoutState FollowingSiblingState { get { return _FollowingSiblingState; } set { _FollowingSiblingState = value; } }
        public LayoutState FirstChildState { get { return _FirstChildState; } set { _FirstChildState = value; } }

        /// <summary>
        /// Two requests are equal when bounds, sibling state and child state all match under their
        /// == operators.
        /// </summary>
        public bool Equals(LayoutBoundsRequest request) {
            return _Bounds == request._Bounds && _FollowingSiblingState == request._FollowingSiblingState && _FirstChildState == request._FirstChildState;
        }
    }

    public struct LayoutSizeRequest : IEquatable<LayoutSizeRequest> {
        private Size32 _Size;
        private LayoutState _State;

        public LayoutSizeRequest(Size32 size, LayoutState state) {
            _Size = size;
            _State = state;
        }
        public Size32 Size { get { return _Size; } set { _Size = value; } }
        public LayoutState State { get { return _State; } set { _State = value; } }

        public bool Equals(LayoutSizeRequest request) {
            return _Size == request._Size && _State == request._State;
        }
    }
}
