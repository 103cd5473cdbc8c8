/*
 * Plain data classes for the standard USB descriptors: device, configuration, interface and
 * endpoint, plus a generic auxiliary form that keeps a descriptor's length and type and leaves the
 * rest as raw bytes. A Configuration holds its interfaces, each Interface holds its endpoints, and
 * any of these three levels can carry its own list of auxiliary descriptors. Field names and
 * widths follow the USB descriptor layouts.
 */
using System;
using System.Runtime.CompilerServices;

namespace GHIElectronics.NETMF.USBHost {
    public static class USBH_Descriptors {
        public class USBH_Descriptor {
        }

        public class Device : USBH_Descriptor {
            public byte	        bLength;
            public byte	        bDescriptorType;

            /// <summary>
            /// Binary-coded decimal, as the USB standard defines it.
            /// </summary>
            public UInt16	    bcdUSB;
            public byte	        bDeviceClass;
            public byte	        bDeviceSubClass;
            public byte	        bDeviceProtocol;
            public byte	        bMaxPacketSize0;

	        public UInt16		idVendor;
	        public UInt16		idProduct;
	        public UInt16		bcdDevice;	
	        public byte	        iManufacturer;
	        public byte	        iProduct;
	        public byte	        iSerialNumber;
	        public byte	        bNumConfigurations;
        }
        public class Configuration : USBH_Descriptor {
            public byte	        bLength;
            public byte	        bDescriptorType;

            /// <summary>
            /// Per the USB standard, the byte count of the configuration descriptor together with
            /// every interface, endpoint and other descriptor returned with it.
            /// </summary>
            public UInt16	wTotalLength;
            public byte     bNumInterfaces;
            public byte	    bConfigurationValue;
            public byte     iConfiguration;
            public byte	    bmAttributes;
            /// <summary>
            /// Per the USB standard, counted in units of 2 mA.
            /// </summary>
            public byte	    bMaxPower;

            public Auxiliary[] auxiliaryDescriptors;
            public Interface[] interfaces;

        }
        public class Interface : USBH_Descriptor {
            public byte		bLength;
            public byte		bDescriptorType;

            public byte		bInterfaceNumber;
            public byte		bAlternateSetting;
            public byte		bNumberEndpoints;
            public byte		bInterfaceClass;
            public byte		bInterfaceSubclass;
            public byte		bInterfaceProtocol;
            public byte		iInterface;

            public Auxiliary[] auxiliaryDescriptors;
            public Endpoint [] endpoints;
        }
        public class Endpoint : USBH_Descriptor {
            public byte		bLength;
            public byte		bDescriptorType;

            /// <summary>
            /// Per the USB standard, bit 7 gives the direction and the low four bits give the
            /// endpoint number.
            /// </summary>
            public byte		bEndpointAddress;
            /// <summary>
            /// Per the USB standard, the low two bits give the transfer type.
            /// </summary>
            public byte		bmAttributes;
            public UInt16   wMaxPacketSize;
            public byte		bInterval;

            public Auxiliary[] auxiliaryDescriptors;
        }
        public class ExtendedEndpoint : Endpoint {
            public byte		bRefresh;	
            public byte		bSynchAddress;	
        }
        public class Auxiliary : USBH_Descriptor {
            public byte		bLength;
            public byte		bDescriptorType;

            /// <summary>
            /// The bytes that follow the length and type fields.
            /// </summary>
            public byte[]   payLoad;
        }
    }
}
