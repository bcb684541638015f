using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace XAdES
{
    /// <summary>
    /// Dialog that lists certificates to sign with: the given collection, or the current user's
    /// personal certificates when none is given. With withPrivateKey set, only certificates that
    /// have a private key are listed. OK without a selection keeps the dialog open.
    /// </summary>
    public class SelectCertificate : Form
    {
        private readonly ListView listView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };

        public X509Certificate2? SelectedCertificate { get; private set; }

        /// <summary>
        /// The certificate's chain builds.
        /// </summary>
        public bool SelectedCertificateVerified { get; private set; }

        /// <summary>
        /// Now falls within the certificate's validity period.
        /// </summary>
        public bool SelectedCertificateDateValid { get; private set; }


        public SelectCertificate(bool withPrivateKey, X509Certificate2Collection? certificates)
        {
            if (certificates == null)
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // A copy: Mono's Close empties the store's own collection.
                certificates = new X509Certificate2Collection(store.Certificates);
                store.Close();
            }

            Text = "Wybierz certyfikat";
            Width = 640;
            Height = 360;
            StartPosition = FormStartPosition.CenterScreen;
            listView.Columns.Add("Wystawiony dla", 240);
            listView.Columns.Add("Wystawiony przez", 240);
            listView.Columns.Add("Ważny do", 120);
            foreach (X509Certificate2 certificate in certificates)
                if (!withPrivateKey || certificate.HasPrivateKey)
                    listView.Items.Add(new ListViewItem(new[]
                    {
                        certificate.GetNameInfo(X509NameType.SimpleName, false),
                        certificate.GetNameInfo(X509NameType.SimpleName, true),
                        certificate.NotAfter.ToShortDateString(),
                    }) { Tag = certificate });

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(listView);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            FormClosing += (sender, e) =>
            {
                if (DialogResult != DialogResult.OK)
                    return;
                if (listView.SelectedItems.Count == 0)
                {
                    e.Cancel = true;
                    return;
                }
                X509Certificate2 selected = (X509Certificate2)listView.SelectedItems[0].Tag;
                SelectedCertificate = selected;
                using (X509Chain chain = new X509Chain())
                    SelectedCertificateVerified = chain.Build(selected);
                SelectedCertificateDateValid = DateTime.Now >= selected.NotBefore && DateTime.Now <= selected.NotAfter;
            };
        }
    }
}
