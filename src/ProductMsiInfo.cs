/*
 * Holds a product's MSI upgrade code and its minimum and maximum MsiVersion.
 */
using System;

namespace Obrotro.MetaInstaller
{
    public class ProductMsiInfo
    {
        public Guid UpgradeCode { get; set; }
        public MsiVersion MinVersion { get; set; }
        
        public MsiVersion MaxVersion { get; set; }


    }
}
