/*
 * Stand-in for Windows' hid.dll (see README), built as libhid.so: the HidD and HidP functions
 * the program calls, with their Windows signatures and structure layouts, describing and reading
 * the reports of the stand-in digitizer (digitizer.h). Not part of Windows.
 */
#include <stdint.h>
#include <stddef.h>
#include "digitizer.h"

typedef int32_t NTSTATUS;
#define HIDP_STATUS_SUCCESS ((NTSTATUS)0x00110000)
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((NTSTATUS)0xC0110001)
#define HIDP_STATUS_INVALID_REPORT_TYPE ((NTSTATUS)0xC0110002)
#define HIDP_STATUS_INVALID_REPORT_LENGTH ((NTSTATUS)0xC0110003)
#define HIDP_STATUS_USAGE_NOT_FOUND ((NTSTATUS)0xC0110004)
#define HIDP_STATUS_BUFFER_TOO_SMALL ((NTSTATUS)0xC0110007)
#define HIDP_STATUS_INCOMPATIBLE_REPORT_ID ((NTSTATUS)0xC011000A)

enum { HidP_Input = 0, HidP_Output = 1, HidP_Feature = 2 };

typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;

typedef struct {
    uint16_t Usage, Reserved1, StringIndex, Reserved2, DesignatorIndex, Reserved3, DataIndex, Reserved4;
} HIDP_NOTRANGE;

typedef struct {
    uint16_t UsagePage;
    uint8_t ReportID, IsAlias;
    uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
    uint16_t BitSize, ReportCount, Reserved2[5];
    uint32_t UnitsExp, Units;
    int32_t LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
    HIDP_NOTRANGE NotRange;
} HIDP_VALUE_CAPS;

typedef struct {
    uint16_t UsagePage;
    uint8_t ReportID, IsAlias;
    uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute;
    uint16_t ReportCount, Reserved2;
    uint32_t Reserved[9];
    HIDP_NOTRANGE NotRange;
} HIDP_BUTTON_CAPS;

typedef struct {
    uint16_t LinkUsage, LinkUsagePage, Parent, NumberOfChildren, NextSibling, FirstChild;
    uint32_t Bits;
    void *UserContext;
} HIDP_LINK_COLLECTION_NODE;

typedef struct {
    uint16_t Usage, UsagePage;
} USAGE_AND_PAGE;

typedef struct {
    uint32_t Size;
    uint16_t VendorID, ProductID, VersionNumber;
} HIDD_ATTRIBUTES;

_Static_assert(sizeof(HIDP_CAPS) == 64, "HIDP_CAPS layout");
_Static_assert(sizeof(HIDP_VALUE_CAPS) == 72, "HIDP_VALUE_CAPS layout");
_Static_assert(sizeof(HIDP_BUTTON_CAPS) == 72, "HIDP_BUTTON_CAPS layout");

/* One report item: a button (one bit) or a value, where it lies and which collection holds it. */
typedef struct {
    uint16_t page, usage, link;
    int button;
    int byte, bit, bits;
    int32_t min, max;
} item;

typedef struct {
    int iface;
    uint16_t page, usage;
    uint8_t report_id;
    int report_len;
    int nodes;
    HIDP_LINK_COLLECTION_NODE node[TOUCH_FINGERS + 1];
    int items;
    item item[TOUCH_FINGERS * 4 + 2];
} preparsed;

static void add(preparsed *pp, uint16_t page, uint16_t usage, uint16_t link, int button, int byte, int bit, int bits,
                int32_t min, int32_t max)
{
    item it = { page, usage, link, button, byte, bit, bits, min, max };
    pp->item[pp->items++] = it;
}

static void add_node(preparsed *pp, uint16_t usage, uint16_t parent, uint8_t type)
{
    HIDP_LINK_COLLECTION_NODE n = { usage, 0x0D, parent, 0, 0, 0, type, NULL };
    pp->node[pp->nodes++] = n;
}

static void describe(preparsed *pp, int iface)
{
    memset(pp, 0, sizeof *pp);
    pp->iface = iface;
    pp->page = 0x0D;
    if (iface == DIGITIZER_TOUCH) {
        pp->usage = 0x04;
        pp->report_id = TOUCH_REPORT_ID;
        pp->report_len = TOUCH_REPORT_LEN;
        add_node(pp, 0x04, 0, 1);
        for (int f = 0; f < TOUCH_FINGERS; f++) {
            uint16_t link = (uint16_t)(f + 1);
            int at = TOUCH_SLOT(f);
            add_node(pp, 0x22, 0, 2);
            add(pp, 0x0D, 0x42, link, 1, at, 0, 1, 0, 1);
            add(pp, 0x0D, 0x47, link, 1, at, 1, 1, 0, 1);
            add(pp, 0x0D, 0x51, link, 0, at + 1, 0, 8, 0, 255);
            add(pp, 0x01, 0x30, link, 0, at + 2, 0, 16, 0, LOGICAL_XY_MAX);
            add(pp, 0x01, 0x31, link, 0, at + 4, 0, 16, 0, LOGICAL_XY_MAX);
        }
        add(pp, 0x0D, 0x56, 0, 0, TOUCH_SCAN_TIME, 0, 16, 0, 65535);
        add(pp, 0x0D, 0x54, 0, 0, TOUCH_CONTACT_COUNT, 0, 8, 0, TOUCH_FINGERS);
        pp->node[0].NumberOfChildren = TOUCH_FINGERS;
        pp->node[0].FirstChild = 1;
        for (int f = 1; f < TOUCH_FINGERS; f++)
            pp->node[f].NextSibling = (uint16_t)(f + 1);
    } else {
        pp->usage = 0x02;
        pp->report_id = PEN_REPORT_ID;
        pp->report_len = PEN_REPORT_LEN;
        add_node(pp, 0x02, 0, 1);
        add_node(pp, 0x20, 0, 0);
        pp->node[0].NumberOfChildren = 1;
        pp->node[0].FirstChild = 1;
        add(pp, 0x0D, 0x42, 1, 1, 1, 0, 1, 0, 1);
        add(pp, 0x0D, 0x44, 1, 1, 1, 1, 1, 0, 1);
        add(pp, 0x0D, 0x45, 1, 1, 1, 2, 1, 0, 1);
        add(pp, 0x0D, 0x3C, 1, 1, 1, 3, 1, 0, 1);
        add(pp, 0x0D, 0x32, 1, 1, 1, 4, 1, 0, 1);
        add(pp, 0x01, 0x30, 1, 0, 2, 0, 16, 0, LOGICAL_XY_MAX);
        add(pp, 0x01, 0x31, 1, 0, 4, 0, 16, 0, LOGICAL_XY_MAX);
        add(pp, 0x0D, 0x30, 1, 0, 6, 0, 16, 0, LOGICAL_PRESSURE_MAX);
    }
}

static preparsed descriptions[DIGITIZER_INTERFACES];

static preparsed *checked(void *PreparsedData)
{
    for (int i = 0; i < DIGITIZER_INTERFACES; i++)
        if (PreparsedData == &descriptions[i])
            return &descriptions[i];
    return NULL;
}

static int count(const preparsed *pp, int button)
{
    int n = 0;
    for (int i = 0; i < pp->items; i++)
        n += pp->item[i].button == button;
    return n;
}

static uint32_t read_item(const item *it, const uint8_t *report)
{
    uint32_t v = report[it->byte];
    if (it->bits > 8) v |= (uint32_t)report[it->byte + 1] << 8;
    return (v >> it->bit) & ((1u << it->bits) - 1);
}

/* Checks a report handed to a HidP read. */
static NTSTATUS check_report(const preparsed *pp, int ReportType, const uint8_t *Report, uint32_t ReportLength)
{
    if (!pp) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (ReportType != HidP_Input) return HIDP_STATUS_INVALID_REPORT_TYPE;
    if ((int)ReportLength != pp->report_len || !Report) return HIDP_STATUS_INVALID_REPORT_LENGTH;
    if (Report[0] != pp->report_id) return HIDP_STATUS_INCOMPATIBLE_REPORT_ID;
    return HIDP_STATUS_SUCCESS;
}

int HidD_GetPreparsedData(intptr_t HidDeviceObject, void **PreparsedData)
{
    for (int i = 0; i < DIGITIZER_INTERFACES; i++) {
        if (HidDeviceObject == DIGITIZER_FILE_HANDLE(i)) {
            describe(&descriptions[i], i);
            *PreparsedData = &descriptions[i];
            return 1;
        }
    }
    return 0;
}

int HidD_FreePreparsedData(void *PreparsedData)
{
    return checked(PreparsedData) != NULL;
}

int HidD_GetAttributes(intptr_t HidDeviceObject, HIDD_ATTRIBUTES *Attributes)
{
    if (HidDeviceObject != DIGITIZER_FILE_HANDLE(DIGITIZER_TOUCH) && HidDeviceObject != DIGITIZER_FILE_HANDLE(DIGITIZER_PEN))
        return 0;
    Attributes->Size = sizeof *Attributes;
    Attributes->VendorID = DIGITIZER_VID;
    Attributes->ProductID = DIGITIZER_PID;
    Attributes->VersionNumber = DIGITIZER_VERSION;
    return 1;
}

NTSTATUS HidP_GetCaps(void *PreparsedData, HIDP_CAPS *Capabilities)
{
    preparsed *pp = checked(PreparsedData);
    if (!pp) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(Capabilities, 0, sizeof *Capabilities);
    Capabilities->Usage = pp->usage;
    Capabilities->UsagePage = pp->page;
    Capabilities->InputReportByteLength = (uint16_t)pp->report_len;
    Capabilities->NumberLinkCollectionNodes = (uint16_t)pp->nodes;
    Capabilities->NumberInputButtonCaps = (uint16_t)count(pp, 1);
    Capabilities->NumberInputValueCaps = (uint16_t)count(pp, 0);
    Capabilities->NumberInputDataIndices = (uint16_t)pp->items;
    return HIDP_STATUS_SUCCESS;
}

NTSTATUS HidP_GetLinkCollectionNodes(HIDP_LINK_COLLECTION_NODE *LinkCollectionNodes, uint32_t *LinkCollectionNodesLength,
                                     void *PreparsedData)
{
    preparsed *pp = checked(PreparsedData);
    if (!pp) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    uint32_t room = *LinkCollectionNodesLength;
    *LinkCollectionNodesLength = (uint32_t)pp->nodes;
    if (room < (uint32_t)pp->nodes) return HIDP_STATUS_BUFFER_TOO_SMALL;
    memcpy(LinkCollectionNodes, pp->node, pp->nodes * sizeof pp->node[0]);
    return HIDP_STATUS_SUCCESS;
}

/* The fields button and value caps share (the two structures name them alike). */
#define FILL_CAPS(c, pp, it, node, index)                \
    do {                                                 \
        memset((c), 0, sizeof *(c));                     \
        (c)->UsagePage = (it)->page;                     \
        (c)->ReportID = (pp)->report_id;                 \
        (c)->LinkCollection = (it)->link;                \
        (c)->LinkUsage = (node)->LinkUsage;              \
        (c)->LinkUsagePage = (node)->LinkUsagePage;      \
        (c)->IsAbsolute = 1;                             \
        (c)->ReportCount = 1;                            \
        (c)->NotRange.Usage = (it)->usage;               \
        (c)->NotRange.DataIndex = (uint16_t)(index);     \
    } while (0)

/* The caps of one kind (buttons or values) of an input report; the device has no others. */
static NTSTATUS get_caps(int ReportType, void *caps, uint16_t *length, void *PreparsedData, int button)
{
    preparsed *pp = checked(PreparsedData);
    if (!pp) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (ReportType < HidP_Input || ReportType > HidP_Feature) return HIDP_STATUS_INVALID_REPORT_TYPE;
    int n = ReportType == HidP_Input ? count(pp, button) : 0;
    uint16_t room = *length;
    *length = (uint16_t)n;
    if (room < n) return HIDP_STATUS_BUFFER_TOO_SMALL;
    int k = 0;
    for (int i = 0; i < pp->items && n > 0; i++) {
        const item *it = &pp->item[i];
        if (it->button != button) continue;
        const HIDP_LINK_COLLECTION_NODE *node = &pp->node[it->link];
        if (button) {
            HIDP_BUTTON_CAPS *c = (HIDP_BUTTON_CAPS *)caps + k++;
            FILL_CAPS(c, pp, it, node, i);
        } else {
            HIDP_VALUE_CAPS *c = (HIDP_VALUE_CAPS *)caps + k++;
            FILL_CAPS(c, pp, it, node, i);
            c->BitSize = (uint16_t)it->bits;
            c->LogicalMin = it->min;
            c->LogicalMax = it->max;
        }
    }
    return HIDP_STATUS_SUCCESS;
}

NTSTATUS HidP_GetButtonCaps(int ReportType, HIDP_BUTTON_CAPS *ButtonCaps, uint16_t *ButtonCapsLength, void *PreparsedData)
{
    return get_caps(ReportType, ButtonCaps, ButtonCapsLength, PreparsedData, 1);
}

NTSTATUS HidP_GetValueCaps(int ReportType, HIDP_VALUE_CAPS *ValueCaps, uint16_t *ValueCapsLength, void *PreparsedData)
{
    return get_caps(ReportType, ValueCaps, ValueCapsLength, PreparsedData, 0);
}

/* LinkCollection 0 matches a usage in any collection. */
NTSTATUS HidP_GetUsageValue(int ReportType, uint16_t UsagePage, uint16_t LinkCollection, uint16_t Usage, uint32_t *UsageValue,
                            void *PreparsedData, const uint8_t *Report, uint32_t ReportLength)
{
    preparsed *pp = checked(PreparsedData);
    NTSTATUS status = check_report(pp, ReportType, Report, ReportLength);
    if (status != HIDP_STATUS_SUCCESS) return status;
    for (int i = 0; i < pp->items; i++) {
        const item *it = &pp->item[i];
        if (!it->button && it->page == UsagePage && it->usage == Usage && (LinkCollection == 0 || it->link == LinkCollection)) {
            *UsageValue = read_item(it, Report);
            return HIDP_STATUS_SUCCESS;
        }
    }
    return HIDP_STATUS_USAGE_NOT_FOUND;
}

/* The buttons that are on, of one page (or any page when page is 0), in the collection. */
static NTSTATUS get_usages(int ReportType, uint16_t page, uint16_t LinkCollection, uint16_t *usages, USAGE_AND_PAGE *pairs,
                           uint32_t *UsageLength, void *PreparsedData, const uint8_t *Report, uint32_t ReportLength)
{
    preparsed *pp = checked(PreparsedData);
    NTSTATUS status = check_report(pp, ReportType, Report, ReportLength);
    if (status != HIDP_STATUS_SUCCESS) return status;
    uint32_t room = *UsageLength, n = 0;
    int found = 0;
    for (int i = 0; i < pp->items; i++) {
        const item *it = &pp->item[i];
        if (!it->button || (page && it->page != page) || (LinkCollection && it->link != LinkCollection)) continue;
        found = 1;
        if (!read_item(it, Report)) continue;
        if (n < room) {
            if (usages) usages[n] = it->usage;
            if (pairs) { pairs[n].Usage = it->usage; pairs[n].UsagePage = it->page; }
        }
        n++;
    }
    *UsageLength = n;
    if (!found) return HIDP_STATUS_USAGE_NOT_FOUND;
    return n > room ? HIDP_STATUS_BUFFER_TOO_SMALL : HIDP_STATUS_SUCCESS;
}

NTSTATUS HidP_GetUsages(int ReportType, uint16_t UsagePage, uint16_t LinkCollection, uint16_t *UsageList, uint32_t *UsageLength,
                        void *PreparsedData, const uint8_t *Report, uint32_t ReportLength)
{
    return get_usages(ReportType, UsagePage, LinkCollection, UsageList, NULL, UsageLength, PreparsedData, Report, ReportLength);
}

NTSTATUS HidP_GetUsagesEx(int ReportType, uint16_t LinkCollection, USAGE_AND_PAGE *ButtonList, uint32_t *UsageLength,
                          void *PreparsedData, const uint8_t *Report, uint32_t ReportLength)
{
    return get_usages(ReportType, 0, LinkCollection, NULL, ButtonList, UsageLength, PreparsedData, Report, ReportLength);
}
