/*
 * Replacement for Windows' IP Helper library (iphlpapi.dll) on Linux.
 *
 * Only GetIpAddrTable, the one function NORRIZO.WebServer.IPHelper calls, is
 * exported. It fills a MIB_IPADDRTABLE from the machine's real IPv4 interfaces
 * (getifaddrs) in the layout IPHelper reads, and answers
 * ERROR_INSUFFICIENT_BUFFER with the size needed when the buffer is too small.
 * The build compiles it into libiphlpapi.so beside NORRIZO.WebServer.dll,
 * where Mono's DllImport("iphlpapi") finds it.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232
#define MIB_IPADDR_PRIMARY 1

typedef struct {
	uint32_t dwAddr;
	uint32_t dwIndex;
	uint32_t dwMask;
	uint32_t dwBCastAddr;
	uint32_t dwReasmSize;
	uint16_t unused1;
	uint16_t wType;
} MIB_IPADDRROW;

typedef struct {
	uint32_t dwNumEntries;
	MIB_IPADDRROW table[1];
} MIB_IPADDRTABLE;

static int compare_rows(const void *a, const void *b)
{
	uint32_t x = ntohl(((const MIB_IPADDRROW *) a)->dwAddr);
	uint32_t y = ntohl(((const MIB_IPADDRROW *) b)->dwAddr);
	return x < y ? -1 : (x > y ? 1 : 0);
}

static uint32_t ipv4_of(const struct sockaddr *address)
{
	if (address == NULL || address->sa_family != AF_INET)
		return 0;
	return ((const struct sockaddr_in *) address)->sin_addr.s_addr;
}

uint32_t GetIpAddrTable(MIB_IPADDRTABLE *table, uint32_t *size, int order)
{
	struct ifaddrs *interfaces, *entry;
	uint32_t count = 0, needed;

	if (size == NULL)
		return ERROR_INVALID_PARAMETER;
	if (getifaddrs(&interfaces) != 0)
		return ERROR_NO_DATA;

	for (entry = interfaces; entry != NULL; entry = entry->ifa_next)
		if (entry->ifa_addr != NULL && entry->ifa_addr->sa_family == AF_INET)
			count++;

	needed = sizeof(uint32_t) + count * sizeof(MIB_IPADDRROW);
	if (table == NULL || *size < needed) {
		freeifaddrs(interfaces);
		*size = needed;
		return ERROR_INSUFFICIENT_BUFFER;
	}

	table->dwNumEntries = 0;
	for (entry = interfaces; entry != NULL; entry = entry->ifa_next) {
		MIB_IPADDRROW *row;

		if (entry->ifa_addr == NULL || entry->ifa_addr->sa_family != AF_INET)
			continue;
		row = &table->table[table->dwNumEntries++];
		memset(row, 0, sizeof(MIB_IPADDRROW));
		row->dwAddr = ipv4_of(entry->ifa_addr);
		row->dwIndex = if_nametoindex(entry->ifa_name);
		row->dwMask = ipv4_of(entry->ifa_netmask);
		if (entry->ifa_flags & IFF_BROADCAST)
			row->dwBCastAddr = ipv4_of(entry->ifa_broadaddr);
		row->dwReasmSize = 65535;
		row->wType = MIB_IPADDR_PRIMARY;
	}
	freeifaddrs(interfaces);

	if (order)
		qsort(table->table, table->dwNumEntries, sizeof(MIB_IPADDRROW), compare_rows);
	*size = needed;
	return NO_ERROR;
}
