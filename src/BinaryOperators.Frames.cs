using System.Collections.Generic;

public partial class BinaryOperators {
    /// <summary>
    /// One protected range, from start to end, with the handlers that ReadProtectedRange records on
    /// it.
    /// </summary>
    private sealed class MethodFrame {
        private readonly int start;
        private readonly int end;
        private readonly List<ExceptionHandler> handlers = new List<ExceptionHandler>();

        public MethodFrame(int start, int end) {
            this.start = start;
            this.end = end;
        }

        public int GetStart() {
            return start;
        }

        public int GetEnd() {
            return end;
        }

        public void AddHandler(byte flag, int handlerStart, int handlerEnd) {
            handlers.Add(new ExceptionHandler(flag, handlerStart, handlerEnd));
        }

        /// <summary>
        /// Below zero when this range lies inside other, so that it is searched first; above zero
        /// when other lies inside this one; zero for ranges that do not nest.
        /// </summary>
        public int CompareNesting(MethodFrame other) {
            if (start >= other.start && end <= other.end)
                return -1;
            if (other.start >= start && other.end <= end)
                return 1;
            return 0;
        }
    }

    /// <summary>
    /// One handler of a protected range: its flag byte and the code range it covers.
    /// </summary>
    private sealed class ExceptionHandler {
        private readonly byte flag;
        private readonly int start;
        private readonly int end;

        public ExceptionHandler(byte flag, int start, int end) {
            this.flag = flag;
            this.start = start;
            this.end = end;
        }
    }

    private sealed class BasicBlock {
    }
}
