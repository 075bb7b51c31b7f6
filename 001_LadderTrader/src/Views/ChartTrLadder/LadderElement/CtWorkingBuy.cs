using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using App.Text;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;

namespace LadderTrader.Views.ChartTrLadder.LadderElement
{
    public class CtWorkingBuy : UserControl, IComponentConnector, IStyleConnector
    {
        private bool _contentLoaded;

        public CtWorkingBuy()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm == null) return;

            vm.CmdXBuyOrder.Execute(0);
        }

        private void Button_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        // Generated component
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            Uri resourceLocater = new Uri(TextResources.Text59(), UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateDelegateFromMethod(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((Button)target).Click += new RoutedEventHandler(Button_Click);
                    break;
                case 2:
                    ((Button)target).MouseRightButtonDown += new MouseButtonEventHandler(Button_MouseDown);
                    ((Button)target).PreviewMouseRightButtonDown += new MouseButtonEventHandler(Button_MouseDown);
                    break;
            }
        }
    }
}
