/*
 * Stand-in for mpr.dll's WNetAddConnection2 and WNetCancelConnection2, which Mono does not have.
 * A mapping is kept as a symbolic link named after the local name (for example "Z:") that points
 * at the remote name, in the folder that MPR_DRIVES names. The credentials are taken as given:
 * there is nothing to check them against. Built with gcc into libmpr.so.
 */
#include <errno.h>
#include <iconv.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250

/* NETRESOURCEW, as DriveMountSetting.NetResource lays it out. */
struct net_resource
{
    int scope;
    int type;
    int display_type;
    int usage;
    const unsigned short *local_name;
    const unsigned short *remote_name;
    const unsigned short *comment;
    const unsigned short *provider;
};

/* Converts a NUL-terminated UTF-16 string to UTF-8 in out; returns 0 on success. */
static int to_utf8( const unsigned short *text, char *out, size_t size )
{
    size_t length = 0;
    while ( text[ length ] != 0 )
    {
        length++;
    }
    iconv_t cd = iconv_open( "UTF-8", "UTF-16LE" );
    char *in = (char *)text;
    size_t in_left = length * 2;
    size_t out_left = size - 1;
    size_t rc = iconv( cd, &in, &in_left, &out, &out_left );
    iconv_close( cd );
    *out = '\0';
    return rc == (size_t)-1 ? -1 : 0;
}

/* Puts the link path for a local name in path; returns 0 on success. */
static int link_path( const unsigned short *local_name, char *path, size_t size )
{
    const char *dir = getenv( "MPR_DRIVES" );
    char name[ NAME_MAX ];
    if ( dir == NULL || local_name == NULL || to_utf8( local_name, name, sizeof name ) != 0 )
    {
        return -1;
    }
    snprintf( path, size, "%s/%s", dir, name );
    return 0;
}

int WNetAddConnection2( const struct net_resource *resource, const unsigned short *password,
                        const unsigned short *username, int flags )
{
    char path[ PATH_MAX ];
    char remote[ PATH_MAX ];
    struct stat st;
    if ( link_path( resource->local_name, path, sizeof path ) != 0
         || resource->remote_name == NULL
         || to_utf8( resource->remote_name, remote, sizeof remote ) != 0 )
    {
        return ERROR_BAD_DEVICE;
    }
    if ( lstat( path, &st ) == 0 )
    {
        return ERROR_ALREADY_ASSIGNED;
    }
    return symlink( remote, path ) == 0 ? NO_ERROR : ERROR_BAD_DEVICE;
}

int WNetCancelConnection2( const unsigned short *name, int flags, int force )
{
    char path[ PATH_MAX ];
    if ( link_path( name, path, sizeof path ) != 0 )
    {
        return ERROR_BAD_DEVICE;
    }
    if ( unlink( path ) == 0 )
    {
        return NO_ERROR;
    }
    return errno == ENOENT ? ERROR_NOT_CONNECTED : ERROR_BAD_DEVICE;
}
