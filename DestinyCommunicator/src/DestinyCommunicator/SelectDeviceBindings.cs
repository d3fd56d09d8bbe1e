/*
 * Provides two small helpers: a command object that forwards WPF command calls to delegates, and a
 * holder pairing an endpoint address with a device name. RelayCommand connects its
 * CanExecuteChanged subscribers to CommandManager.RequerySuggested. WPF therefore asks CanExecute
 * again whenever it suggests a requery; the command never raises its own notification.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.ServiceModel.Channels;
using System.Windows;
using Selvera.Destiny.ServiceModel;
using System.Runtime;

namespace DestinyCommunicator
{
    public class RelayCommand : System.Windows.Input.ICommand
    {
        #region Fields

        private Action methodToExecute;
        private Func<bool> canExecuteEvaluator;
        #endregion

        #region Constructors

        public RelayCommand(Action methodToExecute, Func<bool> canExecuteEvaluator)
        {
            this.methodToExecute = methodToExecute;
            this.canExecuteEvaluator = canExecuteEvaluator;
        }


        public RelayCommand(Action methodToExecute)
            : this(methodToExecute, null)
        {
        }
        #endregion

        #region ICommand Members

        /// <summary>
        /// With no evaluator the command is always enabled. Otherwise the evaluator is called on
        /// every query, so the answer reflects the current state.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (this.canExecuteEvaluator == null)
            {
                return true;
            }
            else
            {
                bool result = this.canExecuteEvaluator.Invoke();
                return result;
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The command parameter is ignored. A null action throws here when the command runs.
        /// </summary>
        public void Execute(object parameter)
        {
            methodToExecute.Invoke();
        }

        #endregion
    }

    //used by WCF Discovery Functionality
    public class DiscoveredDeviceInfo
    {
        private EndpointAddress address;
        public EndpointAddress Address
        {
            get { return address; }
            set { address = value; }
        }

        private string deviceName;

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }
    }
}
