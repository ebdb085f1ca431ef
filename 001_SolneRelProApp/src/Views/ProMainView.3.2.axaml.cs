// Views/ProMainView.axaml.cs

using System;
using Avalonia.Controls;
using SolneRel.Editor.Core;

namespace SolneRel.Pro.App.Views
{
    public partial class ProMainView : UserControl
    {
        /// <summary>
        /// Invokes the callback directly on the reporting thread, unlike Progress&lt;T&gt;; the
        /// callback must do any UI-thread dispatch itself.
        /// </summary>
        private sealed class ThreadSafeProgress : IProgress<double>
        {
            private readonly Action<double> _onReport;
            public ThreadSafeProgress(Action<double> onReport) => _onReport = onReport;
            public void Report(double value) => _onReport(value);
        }

        /// <summary>
        /// Same direct forwarding for edit details.
        /// </summary>
        private sealed class ThreadSafeDetail : IProgress<EditProgress>
        {
            private readonly Action<EditProgress> _onReport;
            public ThreadSafeDetail(Action<EditProgress> onReport) => _onReport = onReport;
            public void Report(EditProgress value) => _onReport(value);
        }
    }
}
