namespace LicenseManagerService
{
    partial class Service1
    {
        private System.Timers.Timer timer2;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.timer2 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer2)).BeginInit();
            this.timer2.Enabled = false;
            this.timer2.Elapsed += new System.Timers.ElapsedEventHandler(this.timer2_Elapsed);
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.timer2)).EndInit();
        }
    }
}
