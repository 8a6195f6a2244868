// Stand-in runtime header for the stand-in toolchain: the declarations generated code uses.
#pragma once
#include <stdint.h>
struct PPCRegister { uint64_t u64; };
struct PPCContext { PPCRegister r3; };
void dwg2_store(PPCContext& ctx, uint8_t* base);
#define DECLARE_REX_FUNC(name) extern "C" void name(PPCContext& ctx, uint8_t* base)
#define DEFINE_REX_FUNC(name) extern "C" void name(PPCContext& ctx, uint8_t* base)
#define REX_FUNC_PROLOGUE() (void)0
