/*
 * Dialog for editing battle settings: the caller opens it with DoModal and gets Ok or Cancel back,
 * depending on which button closed it. The checkbox and combo handlers keep dependent controls
 * consistent, locking a distance field while its checkbox ties it to the core size and switching
 * between separation and minimum distance. Three preset buttons fill every field with a fixed set
 * of values in one click.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CorWX
{
    public partial class WindowSetup : Window
    {
        /// <summary>
        /// Result codes DoModal returns: Ok only after the OK button, Cancel otherwise.
        /// </summary>
        public static int Ok = 1; public static int Cancel = 0;

        /// <summary>
        /// Holds the outcome between ShowDialog and the return of DoModal; the two button handlers
        /// set it before closing the window.
        /// </summary>
        private int result;

        public WindowSetup()
        {
            InitializeComponent();
            // Hooked here so that changing the core size pushes the new value into any distance
            // field whose checkbox is ticked.
            numericUpDownCoreSize.ValueChanged += new EventHandler(numericUpDownCoreSize_ValueChanged);
        }

        public int DoModal()
        {
            // Reset first so that closing the window any way other than the OK button, even on a
            // later call after an earlier OK, reports Cancel.
            this.result = WindowSetup.Cancel;
            // ShowDialog blocks until a button handler calls Close or the user closes the window.
            this.ShowDialog();
            return this.result;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.result = WindowSetup.Ok;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.result = WindowSetup.Cancel;
            this.Close();
        }

        private void checkBoxRead_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // A ticked box means the read distance follows the core size, so the field is locked;
            // unticked lets the user enter its own value.
            if (checkBoxRead.IsChecked == false)
                numericUpDownReadDistance.Enabled = true;
            else
                numericUpDownReadDistance.Enabled = false;
        }

        private void checkBoxWrite_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (checkBoxWrite.IsChecked == false)
                numericUpDownWriteDistance.Enabled = true;
            else
                numericUpDownWriteDistance.Enabled = false;
        }

        private void numericUpDownCoreSize_ValueChanged(object sender, EventArgs e)
        {
            // Example: with both boxes ticked, raising the core size from 8000 to 8192 sets both
            // distances to 8192, while an unticked field keeps its own value.
            if (checkBoxRead.IsChecked == true)
                numericUpDownReadDistance.Value = numericUpDownCoreSize.Value;

            if (checkBoxWrite.IsChecked == true)
                numericUpDownWriteDistance.Value = numericUpDownCoreSize.Value;
        }

        private void checkBoxSeparation_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Exactly one of separation and minimum distance is editable at a time, and a ticked
            // box selects the minimum distance.
            if (checkBoxSeparation.IsChecked == false)
            {
                numericUpDownSeparation.Enabled = true;
                numericUpDownMinDistance.Enabled = false;
            }
            else
            {
                numericUpDownSeparation.Enabled = false;
                numericUpDownMinDistance.Enabled = true;
            }
        }

        private void comboBoxInitialInstruction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the only selection that makes the opcode, modifier, modes and operand
            // numbers editable; any other index disables all six.
            if (comboBoxInitialInstruction.SelectedIndex == 0)
            {
                comboBoxOpcode.IsEnabled = true;
                comboBoxModifier.IsEnabled = true;
                comboBoxAMode.IsEnabled = true;
                numericUpDownANumber.Enabled = true;
                comboBoxBMode.IsEnabled = true;
                numericUpDownBNumber.Enabled = true;
            }
            else
            {
                comboBoxOpcode.IsEnabled = false;
                comboBoxModifier.IsEnabled = false;
                comboBoxAMode.IsEnabled = false;
                numericUpDownANumber.Enabled = false;
                comboBoxBMode.IsEnabled = false;
                numericUpDownBNumber.Enabled = false;
            }
        }

        private void buttonKOTH_Click(object sender, RoutedEventArgs e)
        {
            // Each distance equals the core size, the same value
            // numericUpDownCoreSize_ValueChanged would copy once the boxes are ticked.
            numericUpDownCoreSize.Value = 8000;
            numericUpDownMaxCycles.Value = 80000;
            numericUpDownMaxLength.Value = 100;
            numericUpDownMaxProcesses.Value = 8000;
            numericUpDownMinDistance.Value = 100;
            numericUpDownReadDistance.Value = 8000;
            checkBoxRead.IsChecked = true;
            numericUpDownWriteDistance.Value = 8000;
            checkBoxWrite.IsChecked = true;
            numericUpDownSeparation.Value = 0;
            checkBoxSeparation.IsChecked = true;
            numericUpDownWarriors.Value = 2;
            // Index 0 enables the instruction controls, so the DAT values set next go into
            // editable fields.
            comboBoxInitialInstruction.SelectedIndex = 0;
            comboBoxOpcode.SelectedValue = "DAT";
            comboBoxModifier.SelectedValue = "F";
            comboBoxAMode.SelectedValue = "$";
            numericUpDownANumber.Value = 0;
            comboBoxBMode.SelectedValue = "$";
            numericUpDownBNumber.Value = 0;
        }

        private void buttonICWS86_Click(object sender, RoutedEventArgs e)
        {
            // Same fields as the other presets, but with a different core size and limits, and
            // immediate # mode for both operands.
            numericUpDownCoreSize.Value = 8192;
            numericUpDownMaxCycles.Value = 100000;
            numericUpDownMaxLength.Value = 300;
            numericUpDownMaxProcesses.Value = 64;
            numericUpDownMinDistance.Value = 300;
            numericUpDownReadDistance.Value = 8192;
            checkBoxRead.IsChecked = true;
            numericUpDownWriteDistance.Value = 8192;
            checkBoxWrite.IsChecked = true;
            numericUpDownSeparation.Value = 0;
            checkBoxSeparation.IsChecked = true;

            numericUpDownWarriors.Value = 2;
            comboBoxInitialInstruction.SelectedIndex = 0;
            comboBoxOpcode.SelectedValue = "DAT";
            comboBoxModifier.SelectedValue = "F";
            comboBoxAMode.SelectedValue = "#";
            numericUpDownANumber.Value = 0;
            comboBoxBMode.SelectedValue = "#";
            numericUpDownBNumber.Value = 0;
        }

        private void buttonDefault_Click(object sender, RoutedEventArgs e)
        {
            numericUpDownCoreSize.Value = 8000;
            numericUpDownMaxCycles.Value = 8000;
            numericUpDownMaxLength.Value = 200;
            numericUpDownMaxProcesses.Value = 400;
            numericUpDownMinDistance.Value = 200;
            numericUpDownReadDistance.Value = 8000;
            checkBoxRead.IsChecked = true;
            numericUpDownWriteDistance.Value = 8000;
            checkBoxWrite.IsChecked = true;
            numericUpDownSeparation.Value = 0;
            checkBoxSeparation.IsChecked = true;

            // Of the three presets, only this one sets more than two warriors.
            numericUpDownWarriors.Value = 12;
            comboBoxInitialInstruction.SelectedIndex = 0;
            comboBoxOpcode.SelectedValue = "DAT";
            comboBoxModifier.SelectedValue = "F";
            comboBoxAMode.SelectedValue = "$";
            numericUpDownANumber.Value = 0;
            comboBoxBMode.SelectedValue = "$";
            numericUpDownBNumber.Value = 0;
        }
    }
}
