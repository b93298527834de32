namespace Priderel.Windows.Ui;
