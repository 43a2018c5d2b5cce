/*
 * Stands in for the renderer's bridge library (x64/keyshot_rhino_plugin.dll), which can't be had
 * here, and for the renderer behind it. It writes the scene it receives as text, one line a call:
 * the function's name, then its arguments (arrays as [their values], text as it came). Lines inside
 * an open group, triangle object, NURBS object or camera are indented two spaces a level.
 * setMeterScale and setActiveCam given before a scene opens are kept for the top of the next one.
 *
 * openFile writes the scene to a file. connect stands for the live renderer: a folder named by the
 * environment variable RENDERER_DIR that holds a file "version" with the renderer's major version.
 * The scene goes to <RENDERER_DIR>/<model name>.scene ("untitled.scene" for an empty name).
 *
 * Text arrives as a managed byte[] that has neither a terminating zero nor a count: the runtime
 * pins the array and passes its first element, and on 64-bit machines both Mono and .NET keep the
 * array's length as a 32-bit integer in the 8 bytes just before it. Text is read by that length,
 * never up to a zero byte.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static FILE *scene;
static int depth, had_model;
static char kept[4096], error[1024];

static int length(const char *text)
{
    return *(const int *)(text - 8);
}

/* Starts a line with its indentation and the function's name; add and finish complete it. */
static void start(const char *name)
{
    if (scene)
    {
        fprintf(scene, "%*s%s", 2 * depth, "", name);
    }
}

static void add(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    if (scene)
    {
        vfprintf(scene, format, args);
    }
    va_end(args);
}

static void finish(void)
{
    add("\n");
}

static void say(const char *name, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    start(name);
    if (scene)
    {
        vfprintf(scene, format, args);
    }
    finish();
    va_end(args);
}

static void text(const char *name, const char *bytes)
{
    say(name, " %.*s", length(bytes), bytes);
}

/* Writes the line into the open scene, or keeps it for the next one. */
static void keep(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    if (scene)
    {
        fprintf(scene, "%*s", 2 * depth, "");
        vfprintf(scene, format, args);
    }
    else
    {
        size_t used = strlen(kept);
        vsnprintf(kept + used, sizeof kept - used, format, args);
    }
    va_end(args);
}

#define LIST(name, type, format) \
    static void name(const type *values, int count) \
    { \
        add(" ["); \
        for (int i = 0; i < count; i++) \
        { \
            add(i ? " " format : format, values[i]); \
        } \
        add("]"); \
    }
LIST(floats, float, "%g")
LIST(ints, int, "%d")
LIST(doubles, double, "%g")

static void close_scene(const char *name)
{
    say(name, "");
    if (scene)
    {
        fclose(scene);
    }
    scene = NULL;
    depth = 0;
}

/* Keeps the error for getError; the kept lines go with the scene that failed to open. */
static int fail(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(error, sizeof error, format, args);
    va_end(args);
    kept[0] = 0;
    return 0;
}

/* Opens the scene file and writes the call that opened it, then the kept lines. */
static int open_scene(const char *path, const char *header)
{
    if (scene)
    {
        fclose(scene);
    }
    depth = 0;
    scene = fopen(path, "w");
    if (!scene)
    {
        return fail("Can't write %s", path);
    }
    fprintf(scene, "%s\n%s", header, kept);
    kept[0] = 0;
    return 1;
}

int setActiveCam(const char *name)
{
    keep("setActiveCam %.*s\n", length(name), name);
    return 1;
}

void setMeterScale(float meterScale)
{
    keep("setMeterScale %g\n", meterScale);
}

int connect(const char *modelName, int minVersion, int maxVersion, unsigned char update)
{
    const char *folder = getenv("RENDERER_DIR");
    char path[4096], header[4096];
    int version = 0, size = length(modelName);
    if (!folder)
    {
        return fail("RENDERER_DIR is not set");
    }
    snprintf(path, sizeof path, "%s/version", folder);
    FILE *file = fopen(path, "r");
    if (!file)
    {
        return fail("No renderer: %s can't be read", path);
    }
    int read = fscanf(file, "%d", &version);
    fclose(file);
    if (read != 1 || version < minVersion || version > maxVersion)
    {
        return fail("The renderer's version %d lies outside %d..%d", version, minVersion, maxVersion);
    }
    snprintf(path, sizeof path, "%s/%.*s.scene", folder, size ? size : 8, size ? modelName : "untitled");
    had_model = update && access(path, F_OK) == 0;
    snprintf(header, sizeof header, "connect %.*s %d %d %d", size, modelName, minVersion, maxVersion, update);
    return open_scene(path, header);
}

int hadModel(void)
{
    return had_model;
}

void disconnect(void)
{
    close_scene("disconnect");
}

void getError(char *buffer, int len)
{
    snprintf(buffer, len, "%s", error);
}

void openFile(const char *fileName)
{
    char path[4096], header[4096];
    snprintf(path, sizeof path, "%.*s", length(fileName), fileName);
    snprintf(header, sizeof header, "openFile %s", path);
    open_scene(path, header);
}

void closeFile(void)
{
    close_scene("closeFile");
}

#define BEGIN(name) void name(const char *set) { text(#name, set); depth++; }
#define END(name) void name(void) { depth--; say(#name, ""); }
#define TEXT(name) void name(const char *set) { text(#name, set); }
BEGIN(beginGroup)
END(endGroup)
BEGIN(beginTriangleObject)
END(endTriangleObject)
BEGIN(beginNURBSObject)
END(endNURBSObject)
BEGIN(beginCamera)
END(endCamera)
TEXT(setMaterialName)
TEXT(setDiffuseTexture)
TEXT(setBumpTexture)
TEXT(setOpacityTexture)

#define INT(name) void name(int value) { say(#name, " %d", value); }
INT(setFlags)
INT(addTrimCount)
INT(addTrimInside)
INT(addTrimOrder)
INT(setProjection)

#define FLOATS(name) void name(const float *values, int count) { start(#name); floats(values, count); add(" %d", count); finish(); }
FLOATS(addVertices)
FLOATS(addNormals)
FLOATS(addUvs)

void addIndices(const int *values, int count)
{
    start("addIndices");
    ints(values, count);
    add(" %d", count);
    finish();
}

/* No count comes with the matrix: it is 16 floats. */
void transform(const float *values)
{
    start("transform");
    floats(values, 16);
    finish();
}

void addSurfaceKnots(const double *uKnots, int uNumKnots, const double *vKnots, int vNumKnots)
{
    start("addSurfaceKnots");
    doubles(uKnots, uNumKnots);
    add(" %d", uNumKnots);
    doubles(vKnots, vNumKnots);
    add(" %d", vNumKnots);
    finish();
}

void addTrimKnots(const double *knots, int numKnots)
{
    start("addTrimKnots");
    doubles(knots, numKnots);
    add(" %d", numKnots);
    finish();
}

void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int uOrder, int vOrder)
{
    say("setNURBSParams", " %g %g %g %g %d %d", uMin, uMax, vMin, vMax, uOrder, vOrder);
}

#define DOUBLES2(name) void name(double a, double b) { say(#name, " %g %g", a, b); }
#define DOUBLES3(name) void name(double a, double b, double c) { say(#name, " %g %g %g", a, b, c); }
DOUBLES2(addTrimDomain)
DOUBLES3(addTrimControlPoint)
DOUBLES3(setLocation)
DOUBLES3(setDirection)
DOUBLES3(setUp)

void addSurfaceControlPoint(double x, double y, double z, double w)
{
    say("addSurfaceControlPoint", " %g %g %g %g", x, y, z, w);
}

void setFov(double fov)
{
    say("setFov", " %g", fov);
}

#define FLOATS3(name) void name(float red, float green, float blue) { say(#name, " %g %g %g", red, green, blue); }
#define FLOATS2(name) void name(float scaleU, float scaleV) { say(#name, " %g %g", scaleU, scaleV); }
FLOATS3(setDiffuse)
FLOATS3(setSpecular)
FLOATS2(setDiffuseTextureScale)
FLOATS2(setBumpTextureScale)
FLOATS2(setOpacityTextureScale)

void setRoughness(float roughness)
{
    say("setRoughness", " %g", roughness);
}
