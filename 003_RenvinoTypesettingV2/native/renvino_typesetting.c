/*
 * RENVINO native typesetting core (ABI 2).
 * NativeTypesettingCore.cs binds these exports; struct layouts and sizes must match
 * NativeTypesettingCore.cs and NativeCoreInfo.Validate (NativeResultTypes.cs).
 * A face is not thread-safe: one caller uses it at a time.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#include <ft2build.h>
#include FT_FREETYPE_H
#include FT_OUTLINE_H
#include FT_BBOX_H
#include <hb.h>
#include <hb-ft.h>

#if defined(_WIN32)
#define RENVINO_API __declspec(dllexport)
#else
#define RENVINO_API __attribute__((visibility("default")))
#endif

enum
{
    RENVINO_OK = 0,
    RENVINO_INVALID_ARGUMENT = 1,
    RENVINO_FREETYPE_ERROR = 2,
    RENVINO_OUT_OF_MEMORY = 3,
    RENVINO_BUFFER_TOO_SMALL = 4,
    RENVINO_UNSUPPORTED_FORMAT = 5
};

typedef struct
{
    uint32_t glyph_id;
    uint32_t cluster;
    int32_t x_advance_26_6;
    int32_t y_advance_26_6;
    int32_t x_offset_26_6;
    int32_t y_offset_26_6;
} renvino_glyph_position;

typedef struct
{
    int32_t bounds_left;
    int32_t bounds_top;
    int32_t bounds_right;
    int32_t bounds_bottom;
    int32_t mass_center_x;
} renvino_glyph_metrics;

typedef struct
{
    uint32_t glyph_id;
    int32_t pixel_size_26_6;
    int32_t origin_x_26_6;
    int32_t origin_y_26_6;
    int32_t xx_16_16;
    int32_t xy_16_16;
    int32_t yx_16_16;
    int32_t yy_16_16;
    int32_t clip_left;
    int32_t clip_top;
    int32_t clip_right;
    int32_t clip_bottom;
} renvino_draw_glyph;

typedef struct
{
    uint32_t width_pixels;
    uint32_t height_pixels;
    uint8_t threshold;
    uint8_t dilation_radius;
    uint8_t msb_first;
    uint8_t one_is_black;
} renvino_raster_options;

typedef struct
{
    uint32_t abi_version;
    uint32_t glyph_position_size;
    uint32_t glyph_metrics_size;
    uint32_t draw_glyph_size;
    uint32_t raster_options_size;
} renvino_abi_layout;

_Static_assert(sizeof(renvino_glyph_position) == 24, "glyph position ABI");
_Static_assert(sizeof(renvino_glyph_metrics) == 20, "glyph metrics ABI");
_Static_assert(sizeof(renvino_draw_glyph) == 48, "draw glyph ABI");
_Static_assert(sizeof(renvino_raster_options) == 12, "raster options ABI");

typedef struct
{
    FT_Library library;
    FT_Face ft_face;
    hb_font_t *hb_font;
    unsigned char *bytes;
} renvino_face;

#define RENVINO_ABI_VERSION 2u
/* 질량 중심을 재는 래스터의 최대 em 크기(px). */
#define RENVINO_MASS_MAX_PPEM 2048

RENVINO_API uint32_t renvino_abi_version(void)
{
    return RENVINO_ABI_VERSION;
}

RENVINO_API const char *renvino_core_version(void)
{
    return "renvino-typesetting-core 2.0.0";
}

RENVINO_API int renvino_get_abi_layout(renvino_abi_layout *layout)
{
    if (layout == NULL) return RENVINO_INVALID_ARGUMENT;
    layout->abi_version = RENVINO_ABI_VERSION;
    layout->glyph_position_size = sizeof(renvino_glyph_position);
    layout->glyph_metrics_size = sizeof(renvino_glyph_metrics);
    layout->draw_glyph_size = sizeof(renvino_draw_glyph);
    layout->raster_options_size = sizeof(renvino_raster_options);
    return RENVINO_OK;
}

RENVINO_API void renvino_face_destroy(renvino_face *face)
{
    if (face == NULL) return;
    if (face->hb_font != NULL) hb_font_destroy(face->hb_font);
    if (face->ft_face != NULL) FT_Done_Face(face->ft_face);
    if (face->library != NULL) FT_Done_FreeType(face->library);
    free(face->bytes);
    free(face);
}

/* The caller frees its bytes right after this call, so the face keeps its own copy. */
RENVINO_API int renvino_face_create(const unsigned char *bytes, size_t length, int32_t face_index, renvino_face **out_face)
{
    if (out_face == NULL) return RENVINO_INVALID_ARGUMENT;
    *out_face = NULL;
    if (bytes == NULL || length == 0 || face_index < 0) return RENVINO_INVALID_ARGUMENT;

    renvino_face *face = calloc(1, sizeof(renvino_face));
    if (face == NULL) return RENVINO_OUT_OF_MEMORY;
    face->bytes = malloc(length);
    if (face->bytes == NULL)
    {
        renvino_face_destroy(face);
        return RENVINO_OUT_OF_MEMORY;
    }
    memcpy(face->bytes, bytes, length);

    if (FT_Init_FreeType(&face->library) != 0 ||
        FT_New_Memory_Face(face->library, face->bytes, (FT_Long)length, face_index, &face->ft_face) != 0)
    {
        renvino_face_destroy(face);
        return RENVINO_FREETYPE_ERROR;
    }
    if (!FT_IS_SCALABLE(face->ft_face))
    {
        renvino_face_destroy(face);
        return RENVINO_UNSUPPORTED_FORMAT;
    }

    face->hb_font = hb_ft_font_create_referenced(face->ft_face);
    if (face->hb_font == NULL)
    {
        renvino_face_destroy(face);
        return RENVINO_OUT_OF_MEMORY;
    }
    *out_face = face;
    return RENVINO_OK;
}

static int set_pixel_size_26_6(renvino_face *face, int32_t pixel_size_26_6)
{
    if (pixel_size_26_6 <= 0) return RENVINO_INVALID_ARGUMENT;
    return FT_Set_Char_Size(face->ft_face, 0, pixel_size_26_6, 72, 72) == 0 ? RENVINO_OK : RENVINO_FREETYPE_ERROR;
}

RENVINO_API int renvino_shape_utf8(
    renvino_face *face,
    const char *utf8,
    size_t length,
    int32_t pixel_size_26_6,
    uint8_t vertical,
    uint8_t enable_vertical_features,
    renvino_glyph_position *output,
    size_t capacity,
    size_t *required)
{
    if (face == NULL || required == NULL || (utf8 == NULL && length != 0) || length > INT32_MAX)
        return RENVINO_INVALID_ARGUMENT;
    *required = 0;
    int status = set_pixel_size_26_6(face, pixel_size_26_6);
    if (status != RENVINO_OK) return status;
    hb_ft_font_changed(face->hb_font);

    hb_buffer_t *buffer = hb_buffer_create();
    if (!hb_buffer_allocation_successful(buffer))
    {
        hb_buffer_destroy(buffer);
        return RENVINO_OUT_OF_MEMORY;
    }
    hb_buffer_add_utf8(buffer, utf8, (int)length, 0, (int)length);
    hb_buffer_guess_segment_properties(buffer);
    hb_buffer_set_direction(buffer, vertical ? HB_DIRECTION_TTB : HB_DIRECTION_LTR);

    const unsigned int feature_value = enable_vertical_features ? 1u : 0u;
    const hb_feature_t features[] = {
        {HB_TAG('v', 'e', 'r', 't'), feature_value, HB_FEATURE_GLOBAL_START, HB_FEATURE_GLOBAL_END},
        {HB_TAG('v', 'r', 't', '2'), feature_value, HB_FEATURE_GLOBAL_START, HB_FEATURE_GLOBAL_END},
    };
    hb_shape(face->hb_font, buffer, features, 2);

    unsigned int count = 0;
    const hb_glyph_info_t *infos = hb_buffer_get_glyph_infos(buffer, &count);
    const hb_glyph_position_t *positions = hb_buffer_get_glyph_positions(buffer, NULL);
    *required = count;
    if (output == NULL || capacity < count)
    {
        hb_buffer_destroy(buffer);
        return RENVINO_BUFFER_TOO_SMALL;
    }
    for (unsigned int i = 0; i < count; i++)
    {
        output[i].glyph_id = infos[i].codepoint;
        output[i].cluster = infos[i].cluster;
        output[i].x_advance_26_6 = positions[i].x_advance;
        output[i].y_advance_26_6 = positions[i].y_advance;
        output[i].x_offset_26_6 = positions[i].x_offset;
        output[i].y_offset_26_6 = positions[i].y_offset;
    }
    hb_buffer_destroy(buffer);
    return RENVINO_OK;
}

/* Ink bounds in font design units with y pointing down, and the horizontal centre of the ink area. */
RENVINO_API int renvino_get_glyph_metrics(renvino_face *face, uint32_t glyph_id, renvino_glyph_metrics *metrics)
{
    if (face == NULL || metrics == NULL) return RENVINO_INVALID_ARGUMENT;
    memset(metrics, 0, sizeof(*metrics));
    FT_Face ft = face->ft_face;
    if (glyph_id >= (uint32_t)ft->num_glyphs) return RENVINO_INVALID_ARGUMENT;

    if (FT_Load_Glyph(ft, glyph_id, FT_LOAD_NO_SCALE | FT_LOAD_NO_HINTING | FT_LOAD_NO_BITMAP | FT_LOAD_IGNORE_TRANSFORM) != 0)
        return RENVINO_FREETYPE_ERROR;
    if (ft->glyph->format != FT_GLYPH_FORMAT_OUTLINE) return RENVINO_UNSUPPORTED_FORMAT;
    if (ft->glyph->outline.n_points == 0) return RENVINO_OK;
    FT_BBox box;
    if (FT_Outline_Get_BBox(&ft->glyph->outline, &box) != 0) return RENVINO_FREETYPE_ERROR;
    metrics->bounds_left = (int32_t)box.xMin;
    metrics->bounds_top = (int32_t)-box.yMax;
    metrics->bounds_right = (int32_t)box.xMax;
    metrics->bounds_bottom = (int32_t)-box.yMin;

    /* Mass centre: coverage-weighted centre of the glyph rendered unhinted at up to one pixel per design unit. */
    int ppem = ft->units_per_EM < RENVINO_MASS_MAX_PPEM ? ft->units_per_EM : RENVINO_MASS_MAX_PPEM;
    int status = set_pixel_size_26_6(face, ppem * 64);
    if (status != RENVINO_OK) return status;
    FT_Set_Transform(ft, NULL, NULL);
    if (FT_Load_Glyph(ft, glyph_id, FT_LOAD_NO_HINTING | FT_LOAD_NO_BITMAP) != 0 ||
        FT_Render_Glyph(ft->glyph, FT_RENDER_MODE_NORMAL) != 0)
        return RENVINO_FREETYPE_ERROR;
    const FT_Bitmap *bitmap = &ft->glyph->bitmap;
    double weight = 0.0, moment = 0.0;
    for (unsigned int row = 0; row < bitmap->rows; row++)
    {
        const unsigned char *line = bitmap->buffer + (ptrdiff_t)row * bitmap->pitch;
        for (unsigned int column = 0; column < bitmap->width; column++)
        {
            weight += line[column];
            moment += line[column] * (column + 0.5);
        }
    }
    double center = weight > 0.0
        ? (ft->glyph->bitmap_left + moment / weight) * ft->units_per_EM / ppem
        : (box.xMin + box.xMax) / 2.0;
    metrics->mass_center_x = (int32_t)(center < 0 ? center - 0.5 : center + 0.5);
    return RENVINO_OK;
}

static int32_t floor_div_64(int32_t value)
{
    return value >= 0 ? value / 64 : -((-value + 63) / 64);
}

static void set_black(unsigned char *out, size_t stride, int x, int y)
{
    out[(size_t)y * stride + (size_t)(x >> 3)] |= (unsigned char)(0x80u >> (x & 7));
}

static int draw_glyph(renvino_face *face, const renvino_draw_glyph *draw, const renvino_raster_options *options,
                      unsigned char *out, size_t stride)
{
    FT_Face ft = face->ft_face;
    if (draw->glyph_id >= (uint32_t)ft->num_glyphs) return RENVINO_INVALID_ARGUMENT;
    int status = set_pixel_size_26_6(face, draw->pixel_size_26_6);
    if (status != RENVINO_OK) return status;

    /* FreeType is y-up; the canvas is y-down from the top. The whole-dot origin is added
       when copying, its 26.6 fraction goes into the transform's delta. */
    int32_t origin_x = floor_div_64(draw->origin_x_26_6);
    int32_t origin_y = floor_div_64(draw->origin_y_26_6);
    FT_Matrix matrix = {draw->xx_16_16, draw->xy_16_16, draw->yx_16_16, draw->yy_16_16};
    FT_Vector delta = {draw->origin_x_26_6 - origin_x * 64, -(draw->origin_y_26_6 - origin_y * 64)};
    FT_Set_Transform(ft, &matrix, &delta);
    FT_Error error = FT_Load_Glyph(ft, draw->glyph_id, FT_LOAD_NO_HINTING | FT_LOAD_NO_BITMAP);
    if (error == 0) error = FT_Render_Glyph(ft->glyph, FT_RENDER_MODE_NORMAL);
    FT_Set_Transform(ft, NULL, NULL);
    if (error != 0) return RENVINO_FREETYPE_ERROR;

    int clip_left = draw->clip_left < 0 ? 0 : draw->clip_left;
    int clip_top = draw->clip_top < 0 ? 0 : draw->clip_top;
    int clip_right = draw->clip_right > (int32_t)options->width_pixels ? (int)options->width_pixels : draw->clip_right;
    int clip_bottom = draw->clip_bottom > (int32_t)options->height_pixels ? (int)options->height_pixels : draw->clip_bottom;
    int radius = options->dilation_radius;
    const FT_Bitmap *bitmap = &ft->glyph->bitmap;
    int64_t left = (int64_t)origin_x + ft->glyph->bitmap_left;
    int64_t top = (int64_t)origin_y - ft->glyph->bitmap_top;
    for (unsigned int row = 0; row < bitmap->rows; row++)
    {
        const unsigned char *line = bitmap->buffer + (ptrdiff_t)row * bitmap->pitch;
        for (unsigned int column = 0; column < bitmap->width; column++)
        {
            /* Black where the luminance (255 - coverage) is below the threshold. */
            if (255 - line[column] >= options->threshold) continue;
            int64_t x = left + column, y = top + row;
            for (int64_t dy = y - radius; dy <= y + radius; dy++)
            {
                if (dy < clip_top || dy >= clip_bottom) continue;
                for (int64_t dx = x - radius; dx <= x + radius; dx++)
                {
                    if (dx >= clip_left && dx < clip_right) set_black(out, stride, (int)dx, (int)dy);
                }
            }
        }
    }
    return RENVINO_OK;
}

RENVINO_API int renvino_render_mono1(
    renvino_face *face,
    const renvino_draw_glyph *draws,
    size_t draw_count,
    const renvino_raster_options *options,
    unsigned char *output,
    size_t capacity,
    size_t *required)
{
    if (face == NULL || options == NULL || required == NULL || (draws == NULL && draw_count != 0))
        return RENVINO_INVALID_ARGUMENT;
    *required = 0;
    if (options->width_pixels == 0 || options->height_pixels == 0 ||
        options->width_pixels > INT32_MAX - 8 || options->height_pixels > INT32_MAX)
        return RENVINO_INVALID_ARGUMENT;
    if (options->msb_first != 1 || options->one_is_black != 1) return RENVINO_UNSUPPORTED_FORMAT;

    size_t stride = ((size_t)options->width_pixels + 7) / 8;
    if (stride > SIZE_MAX / options->height_pixels) return RENVINO_OUT_OF_MEMORY;
    *required = stride * options->height_pixels;
    if (output == NULL || capacity < *required) return RENVINO_BUFFER_TOO_SMALL;

    memset(output, 0, *required);
    for (size_t i = 0; i < draw_count; i++)
    {
        int status = draw_glyph(face, &draws[i], options, output, stride);
        if (status != RENVINO_OK) return status;
    }
    return RENVINO_OK;
}
