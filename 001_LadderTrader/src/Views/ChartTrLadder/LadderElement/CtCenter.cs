using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using App.Text;

namespace LadderTrader.Views.ChartTrLadder.LadderElement
{
    public partial class CtCenter : UserControl
    {
        public CtCenter()
        {
            InitializeComponent();
        }
    }
}
